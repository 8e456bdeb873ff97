/*
 * Reads a signed map of .NET 8 desktop runtime files from a setup archive, checks it, and either
 * copies those files out of an installed runtime or confirms that the installed runtime matches
 * the map. DesktopRuntimePayload.Read parses and checks the map and rejects any file that the
 * archive already carries. DesktopRuntimePrerequisite.Ensure finds a matching runtime under
 * Program Files, or downloads the installer from a fixed mirror, verifies its length, hash and
 * signature, runs it quietly and checks the result again. Each failure of that path becomes a
 * DesktopRuntimeBlocked carrying a DesktopRuntimeProblem, which picks the user text and whether a
 * retry is offered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup;

/// <summary>
/// Runtime map: the exact 8.0.x version, the expected installer size and SHA-256, and each runtime
/// file to restore with the source folder it comes from.
/// </summary>
internal sealed class DesktopRuntimePayload
{
    internal const string ArchiveName = ".desktop-runtime.json";
    /// <summary>
    /// Upper limit on the map entry size in bytes, which is 256 KiB, checked before the JSON is
    /// parsed.
    /// </summary>
    private const int MaximumMapBytes = 262144;
    /// <summary>
    /// Targets under this folder take their file from the same runtime folder as root targets,
    /// because RelativePath strips this prefix.
    /// </summary>
    private const string HelperPrefix = "NetworkHelper/";

    public required string Version { get; init; }
    public required string InstallerHash { get; init; }
    public required long InstallerBytes { get; init; }
    public required RuntimeFile[] Files { get; init; }

    private static readonly Regex DllName =
        new(@"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,179}\.dll\z",
            RegexOptions.CultureInvariant);
    private static readonly Regex ReservedName =
        new(@"\A(?:CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\.",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Only these culture folders are accepted for satellite resource files, and the match is
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> DesktopCultures = new(StringComparer.Ordinal)
    {
        "cs", "de", "es", "fr", "it", "ja", "ko", "pl",
        "pt-BR", "ru", "tr", "zh-Hans", "zh-Hant",
    };

    /// <summary>
    /// Returns null when the archive has no map entry. The map is found by path with backslashes
    /// turned into slashes and case ignored, and there must then be exactly one such entry. Its
    /// name must be spelled exactly and its size must be between 1 and MaximumMapBytes.
    /// </summary>
    internal static DesktopRuntimePayload? Read(ZipArchive zip)
    {
        var entries = zip.Entries
            .Where(e => string.Equals(ArchivePath(e), ArchiveName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (entries.Length == 0) return null;
        if (entries.Length != 1
            || entries[0].FullName != ArchiveName
            || entries[0].Length is <= 0 or > MaximumMapBytes)
            throw new InvalidDataException("Invalid desktop runtime map.");
        using var entryStream = entries[0].Open();
        var payload = JsonSerializer.Deserialize<DesktopRuntimePayload>(entryStream)
            ?? throw new InvalidDataException("Missing desktop runtime map.");
        // The map is checked before the conflict test below, so Files and each Target are known to
        // be non-null there.
        payload.Validate();
        // Builds the set of every path the archive supplies itself, plus the paths listed line by
        // line in NetworkHelper/.shared, each with NetworkHelper/ put in front. A runtime target
        // that appears in this set would have two providers, so the map is rejected.
        var embedded = new HashSet<string>(
            zip.Entries.Select(ArchivePath),
            StringComparer.OrdinalIgnoreCase);
        var shared = zip.GetEntry(HelperPrefix + ".shared");
        if (shared is not null)
        {
            using var reader = new StreamReader(shared.Open());
            while (reader.ReadLine() is { } line)
                embedded.Add(HelperPrefix + line.Replace('\\', '/'));
        }
        if (payload.Files.Any(file => embedded.Contains(file.Target)))
            throw new InvalidDataException("A desktop runtime file has multiple providers.");
        return payload;
    }

    private static string ArchivePath(ZipArchiveEntry e) => e.FullName.Replace('\\', '/');

    internal void Validate()
    {
        const long MaximumRuntimeBytes = 128L * 1024 * 1024;
        var parsedVersion = System.Version.TryParse(Version, out var version);
        if (!parsedVersion || version?.Major != 8
            || version.Minor != 0 || version.Build < 0
            || version.Revision != -1 || version.ToString() != Version
            || InstallerBytes is <= 0 or > MaximumRuntimeBytes
            || !IsHash(InstallerHash)
            || Files is not { Length: >= 1 and <= 1024 })
            throw new InvalidDataException("Invalid desktop runtime version or package metadata.");
        // Targets must be unique ignoring case, and there may be from 1 to 1024 of them.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Two targets, such as "a.dll" and "NetworkHelper/a.dll", can read the same source file.
        // Keyed by source and upper-cased relative path, they must then agree on size and hash,
        // which lets MatchesInstallation check each source only once.
        var bySource = new Dictionary<(string Source, string RelativePath), RuntimeFile>();
        foreach (var file in Files)
        {
            if (file is null
                || string.IsNullOrEmpty(file.Target)
                || !IsRuntimePath(file.RelativePath, file.Source)
                || file.Bytes is <= 0 or > MaximumRuntimeBytes
                || !IsHash(file.Hash)
                || !seen.Add(file.Target))
                throw new InvalidDataException("Invalid desktop runtime file mapping.");
            var sourceKey = (file.Source, file.RelativePath.ToUpperInvariant());
            if (bySource.TryGetValue(sourceKey, out var existing)
                && (existing.Bytes != file.Bytes
                    || !string.Equals(existing.Hash, file.Hash,
                        StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Conflicting desktop runtime source hashes.");
            bySource[sourceKey] = file;
        }
    }

    /// <summary>
    /// A path with no slash must be a plain DLL name from "core" or "desktop", or exactly
    /// hostfxr.dll from "host". A path with one slash must be culture/name.resources.dll from
    /// "desktop", such as "de/x.resources.dll". A second slash fails, because DllName does not
    /// allow '/'.
    /// </summary>
    private static bool IsRuntimePath(string path, string source)
    {
        var separator = path.IndexOf('/');
        if (separator < 0)
        {
            var root = DllName.IsMatch(path) && !ReservedName.IsMatch(path);
            // Accept only that exact component and bind it to the manifest
            // version, never one of many copies elsewhere under host\fxr.
            return root && (source is "core" or "desktop"
                || (source == "host" && path == "hostfxr.dll"));
        }
        var culture = path[..separator];
        var name = path[(separator + 1)..];
        return source == "desktop" && DesktopCultures.Contains(culture)
            && DllName.IsMatch(name) && !ReservedName.IsMatch(name)
            && name.EndsWith(".resources.dll", StringComparison.Ordinal);
    }
    /// <summary>
    /// Checks for 64 hex digits, the length of a SHA-256 digest in hex, in either case.
    /// </summary>
    private static bool IsHash(string? value) => value is { Length: 64 }
        && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Maps a file to its place in the dotnet root, using the version folder of its source. For
    /// example, core with a.dll and version 8.0.5 gives
    /// root\shared\Microsoft.NETCore.App\8.0.5\a.dll.
    /// </summary>
    internal string SourcePath(string dotnetRoot, RuntimeFile file) => file.Source switch
    {
        "host" => Path.Combine(dotnetRoot, "host", "fxr", Version, file.RelativePath),
        "core" => Path.Combine(dotnetRoot, "shared", "Microsoft.NETCore.App", Version, file.RelativePath),
        "desktop" => Path.Combine(dotnetRoot, "shared", "Microsoft.WindowsDesktop.App", Version, file.RelativePath),
        _ => throw new InvalidDataException("Unknown desktop runtime source."),
    };

    /// <summary>
    /// Returns false instead of throwing when a source file is missing or cannot be read, because
    /// FileNotFoundException is an IOException. Duplicates are skipped, since Validate has already
    /// made them agree.
    /// </summary>
    internal bool MatchesInstallation(string dotnetRoot)
    {
        try
        {
            var sources = Files
                .DistinctBy(f => (f.Source, f.RelativePath.ToUpperInvariant()))
                .ToArray();
            foreach (var file in sources)
            {
                using var source = File.OpenRead(SourcePath(dotnetRoot, file));
                if (!Matches(source, file.Bytes, file.Hash)) return false;
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Copies every target, duplicates included, into destination. CreateNew makes an existing
    /// target throw instead of being overwritten. Each copy is hashed again after it is written,
    /// and fileRestored receives the file's byte count to report progress.
    /// </summary>
    internal void Restore(string dotnetRoot, string destination,
        Action<long>? fileRestored = null)
    {
        foreach (var file in Files)
        {
            using var source = File.OpenRead(SourcePath(dotnetRoot, file));
            // The length test fails fast before copying when the installed file has changed size
            // since the map was made.
            if (source.Length != file.Bytes)
                throw new InvalidDataException("Desktop runtime file length changed.");
            var path = Path.Combine(destination, file.Target.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var output = new FileStream(path, FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None);
            source.CopyTo(output);
            // Rewinds the stream, because Matches hashes from the current position and the copy
            // has left it at the end.
            output.Position = 0;
            if (!Matches(output, file.Bytes, file.Hash))
                throw new InvalidDataException("Desktop runtime file did not match the signed payload.");
            fileRestored?.Invoke(file.Bytes);
        }
    }

    /// <summary>
    /// Compares the length first, so a wrong size is rejected without hashing. The hash is read
    /// from the current position to the end, and the comparison ignores case because ToHexString
    /// returns upper-case hex.
    /// </summary>
    internal static bool Matches(Stream input, long bytes, string hash)
    {
        if (input.Length != bytes) return false;
        return string.Equals(Convert.ToHexString(SHA256.HashData(input)),
            hash, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record RuntimeFile(string Target, string Source, long Bytes, string Hash)
    {
        /// <summary>
        /// For example, "NetworkHelper/a.dll" gives "a.dll", and any other target is returned
        /// unchanged.
        /// </summary>
        internal string RelativePath => Target.StartsWith(HelperPrefix, StringComparison.Ordinal)
            ? Target[HelperPrefix.Length..] : Target;
    }
}

internal enum DesktopRuntimeProblem
{
    Connection,
    Download,
    Verification,
    Install,
    Restart,
}

internal sealed partial class DesktopRuntimeBlocked : Exception
{
    internal DesktopRuntimeProblem Problem { get; }
    /// <summary>
    /// Only connection and download failures can be retried. Verification, install and restart
    /// failures stop setup.
    /// </summary>
    internal bool CanRetry => Problem is DesktopRuntimeProblem.Connection
        or DesktopRuntimeProblem.Download;

    /// <summary>
    /// Short text for the log, in the interface language. Install falls to the default branch.
    /// </summary>
    internal string LogLine => Problem switch
    {
        DesktopRuntimeProblem.Connection => DesktopRuntimePrerequisite.Text("ارتباط با سرور دانلود برقرار نشد.", "Could not connect to the download server."),
        DesktopRuntimeProblem.Download => DesktopRuntimePrerequisite.Text("دانلود ران‌تایم کامل نشد.", "The runtime download did not complete."),
        DesktopRuntimeProblem.Verification => DesktopRuntimePrerequisite.Text("فایل دانلودشده تایید نشد.", "Runtime file verification failed."),
        DesktopRuntimeProblem.Restart => DesktopRuntimePrerequisite.Text("نصب ران‌تایم به ری‌استارت نیاز دارد.", "The runtime installation requires a restart."),
        _ => DesktopRuntimePrerequisite.Text("نصب ران‌تایم انجام نشد.", "The runtime could not be installed."),
    };

    private static string Describe(DesktopRuntimeProblem issue) => issue switch
    {
        DesktopRuntimeProblem.Connection => DesktopRuntimePrerequisite.Text("برای دانلود ران‌تایم، اینترنت را وصل کن و «تلاش دوباره» را بزن.", "Connect to the internet, then select Retry to download the runtime."),
        DesktopRuntimeProblem.Download => DesktopRuntimePrerequisite.Text("دانلود ران‌تایم انجام نشد. اتصال اینترنت را بررسی کن و دوباره امتحان کن.", "The runtime download failed. Check your internet connection and try again."),
        DesktopRuntimeProblem.Verification => DesktopRuntimePrerequisite.Text("فایل ران‌تایم تایید نشد. نصب متوقف شد.", "The runtime installer could not be verified. Setup stopped."),
        DesktopRuntimeProblem.Restart => DesktopRuntimePrerequisite.Text("برای تکمیل نصب ران‌تایم، ویندوز را ری‌استارت کن. بعد دوباره نصاب فینیکس را باز کن.", "Restart Windows to finish installing the runtime, then open Phoenix Guardian Setup again."),
        _ => DesktopRuntimePrerequisite.Text("نصب ران‌تایم انجام نشد. گزارش را ذخیره کن و برای پشتیبانی بفرست.", "The runtime could not be installed. Save the log and send it to support."),
    };
}

internal static class DesktopRuntimePrerequisite
{
    /// <summary>
    /// Fixed mirror origin, combined with the storage path and the versioned installer name in
    /// Ensure.
    /// </summary>
    private const string Origin = "https://downloads.mirror.example";
    private const string UserAgent = "PhoenixGuardianSetup-Prerequisite/1.0";
    /// <summary>
    /// Turning redirects off means any redirect response is not 200, so Download fails. Timeout is
    /// disabled here because each download sets its own 15-minute cancellation.
    /// </summary>
    private static readonly HttpClient Http =
        new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

    /// <summary>
    /// Picks the English or Persian form according to UiLang.IsEn.
    /// </summary>
    internal static string Text(string fa, string en)
        => UiLang.IsEn ? en : fa;
    internal static string Checking => Text("در حال بررسی ران‌تایم ‎.NET 8‎…", "Checking the .NET 8 Desktop Runtime…");
    internal static string Present => Text("ران‌تایم ‎.NET 8‎ از قبل نصب است ✓", "The .NET 8 Desktop Runtime is already installed ✓");
    internal static string Missing => Text("نسخه موردنیاز ران‌تایم ‎.NET 8‎ نصب نیست.", "The required .NET 8 Desktop Runtime version is missing.");
    internal static string Downloading => Text("دانلود ران‌تایم از سرور ایران", "Downloading the runtime from the Iran server");
    internal static string Downloaded => Text("دانلود ران‌تایم کامل شد ✓", "Runtime download complete ✓");
    internal static string Verifying => Text("در حال تایید فایل دانلودشده…", "Verifying the downloaded runtime installer…");
    internal static string Installing => Text("در حال نصب ران‌تایم ‎.NET 8‎…", "Installing the .NET 8 Desktop Runtime…");
    internal static string Installed => Text("ران‌تایم ‎.NET 8‎ نصب و تایید شد ✓", "The .NET 8 Desktop Runtime was installed and verified ✓");

    /// <summary>
    /// Blocks until it finishes and returns the dotnet root that holds the matching runtime.
    /// Otherwise it throws DesktopRuntimeBlocked, and progress receives the status text with a
    /// fraction during the download.
    /// </summary>
    internal static string Ensure(DesktopRuntimePayload map,
        Action<Installer.InstallProgress>? progress)
    {
        void send(string message, double? fraction = null)
            => progress?.Invoke(new(message, fraction));

        send(Checking);
        if (Find(map) is { } existing)
        {
            send(Present);
            return existing;
        }

        send(Missing);
        var file = "windowsdesktop-runtime-" + map.Version + "-win-x64.exe";
        var url = new Uri(Origin + "/storage/runtime/phoenix-guardian/" + file);
        // Each run uses a new directory under Program Files with a random name, so an installer
        // left by another run is never reused.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ".PhoenixGuardianRuntime-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(directory, file);
        var created = false;
        try
        {
            // A lease is taken on the target path before the directory exists, and a second one
            // after it is created. The second lease is checked again before the installer runs.
            using (var directoryAncestry =
                InstallSecurity.ProtectedReadLease.OpenInstallTarget(
                    directory, canonical: true, maximumDepth: 96))
            {
            InstallSecurity.CreateDirectoryNew(directory,
                InstallSecurity.BuildProtectedSecurity(includeSystem: true));
            // Set only after the directory is created, so the finally block never deletes a
            // directory that this run did not make.
            created = true;
            using var ancestry = InstallSecurity.ProtectedReadLease.OpenInstallTarget(
                directory, canonical: false, maximumDepth: 96);
            send(Downloading, 0);
            Download(url, path, map.InstallerBytes,
                    fraction => send(Downloading, fraction)).GetAwaiter().GetResult();
            send(Downloaded);
            send(Verifying);
            ancestry.OpenFile(file, map.InstallerBytes);
            // The size and SHA-256 from the map are checked first, then the Authenticode
            // signature. Either failure is a Verification problem, which cannot be retried.
            using (var runtime = File.OpenRead(path))
            {
                if (!DesktopRuntimePayload.Matches(runtime,
                        map.InstallerBytes, map.InstallerHash))
                    throw new DesktopRuntimeBlocked(
                        DesktopRuntimeProblem.Verification);
            }
            if (!WebView2Runtime.VerifyMicrosoftSigned(path,
                    out var signature))
                throw new DesktopRuntimeBlocked(
                    DesktopRuntimeProblem.Verification,
                    new InvalidDataException(signature));
            ancestry.RequireCurrent();
            send(Installing);
            var code = Install(path, directory);
            LogService.Info("Setup: .NET Desktop Runtime installer exit code " + code);
            // 1641 and 3010 are the Windows installer codes for a restart that was started or is
            // needed. Any other code other than 0 is wrapped as a Win32Exception.
            if (code is 1641 or 3010)
                throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Restart);
            if (code != 0)
                throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Install,
                    new Win32Exception(code));
            // A zero exit code is not enough, and the installed files must also match the map.
            var installed = Find(map)
                ?? throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Install);
            send(Installed);
            return installed;
            }
        }
        finally
        {
            // Cleanup is best effort and swallows IO and access errors, so a locked file cannot
            // hide the outcome of the install.
            if (created)
                try { File.Delete(path); Directory.Delete(directory); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Checks Program Files\dotnet and then dotnet\x64, and returns the first root whose runtime
    /// files all match the map, or null.
    /// </summary>
    private static string? Find(DesktopRuntimePayload map)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "dotnet");
        return new[] { root, Path.Combine(root, "x64") }
            .FirstOrDefault(map.MatchesInstallation);
    }

    private static int Install(string path, string directory)
    {
        try
        {
            var startInfo = new ProcessStartInfo(path)
            {
                Arguments = "/install /quiet /norestart",
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException(
                    "The .NET runtime installer did not start.");
            // Waits with no time limit for the quiet installer to exit. If it cannot start, the
            // error becomes an Install problem.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Install, ex);
        }
    }

    /// <summary>
    /// Writes at most size bytes to a new file. A response other than 200 is a Download problem,
    /// and a Content-Length that differs from size is a Verification problem.
    /// </summary>
    private static async Task Download(Uri url, string path, long size,
        Action<double> progress)
    {
        // One 15-minute limit covers the whole request and body. When it runs out, the
        // OperationCanceledException is reported as a Connection problem below.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        var ct = timeout.Token;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(UserAgent);
            using var response = await Http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
                throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Download,
                    new HttpRequestException(
                        $"Runtime mirror returned {(int)response.StatusCode}."));
            if (response.Content.Headers.ContentLength is { } length
                && length != size)
                throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Verification);

            using var source = await response.Content.ReadAsStreamAsync(ct)
                .ConfigureAwait(false);
            using var output = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            var buffer = new byte[64 * 1024];
            long count = 0;
            var shown = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)
                .ConfigureAwait(false)) > 0)
            {
                count += read;
                // The check comes before the write, so a body longer than the map never reaches
                // the disk past size bytes.
                if (count > size)
                    throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Verification);
                await output.WriteAsync(buffer.AsMemory(0, read), ct)
                    .ConfigureAwait(false);
                // Progress is reported only when the whole percent changes. For example, with size
                // 60,000,000, reaching 600,000 bytes gives percent 1 and reports 0.01.
                var percent = (int)(100L * count / size);
                if (percent != shown)
                    progress((double)count / size);
                shown = percent;
            }
            // A stream that ends early is a Download problem, which can be retried.
            if (count != size)
                throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Download);
        }
        catch (Exception ex) when (ex is HttpRequestException or HttpIOException
            or OperationCanceledException)
        {
            throw new DesktopRuntimeBlocked(DesktopRuntimeProblem.Connection, ex);
        }
    }
}
