/*
 * Stages a set of asset files in a new, randomly named directory under Program Files, then copies
 * them into a fresh install. Each file is first looked for as a copy under earlier install roots
 * that matches its size and hash, and is downloaded otherwise. Prepare works through the files in
 * groups that share a label; PrepareGroup fills each group and then rechecks every staged file. A
 * lease kept in _custody guards the staging directory from Prepare until Dispose and is rechecked
 * around Restore, so Restore must run before Dispose deletes the staged files. Failures become
 * InstallAssetDownloadBlocked, tagged with a problem kind and a stage; InstallAssetTransfer
 * streams one HTTP body to disk under strict length checks.
 */
using System.Net;
using System.Net.Http;
using PhoenixGuardian.App.Services;
using static PhoenixGuardian.App.Services.InstallSecurity;

namespace PhoenixGuardian.Setup;

internal sealed class InstallAssetPrerequisite : IDisposable
{
    /// <summary>
    /// One client serves every download. With redirects off, only the listed URL can answer. The
    /// client's own timeout is infinite because each Download call passes its own 30-minute
    /// cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false // never follow a redirect
    }) { Timeout = Timeout.InfiniteTimeSpan };

    private readonly string _directory;
    private readonly IReadOnlyList<InstallAssetPayload.AssetFile> _files;
    /// <summary>
    /// Lease on the staging directory, set in Prepare and cleared by Dispose; Restore refuses to
    /// run once it is null.
    /// </summary>
    private ProtectedReadLease _custody;

    /// <summary>
    /// Sums the declared sizes, not bytes on disk; files of 10 and 30 bytes give 40.
    /// </summary>
    internal long TotalBytes => _files.Sum(static file => file.Bytes);

    private InstallAssetPrerequisite(
        string directory,
        IReadOnlyList<InstallAssetPayload.AssetFile> files)
    {
        _directory = directory;
        _files = files;
    }

    // Stages every file: an already-present copy is reused only after its
    // exact bytes verify, otherwise it is downloaded.
    internal static InstallAssetPrerequisite Prepare(
        InstallAssetPayload payload,
        IEnumerable<string> existingRoots,
        Action<Installer.InstallProgress> progress)
    {
        // Blank roots are dropped and duplicates differing only in case are merged, so no folder
        // is searched twice.
        var roots = existingRoots.Where(static root => !string.IsNullOrWhiteSpace(root)).Distinct(
            StringComparer.OrdinalIgnoreCase).ToArray();
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own new
        // directory name.
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ".PhoenixGuardianAssets-" + Guid.NewGuid().ToString("N"));
        var staging = new InstallAssetPrerequisite(directory, payload.Files);

        // This first lease is opened with the extra flag before the directory exists and lasts
        // only until Prepare returns; the custody lease that outlives Prepare is opened after
        // creation.
        using var ownershipLease = ProtectedReadLease.OpenInstallTarget(directory, true);
        InstallSecurity.CreateDirectoryNew(
            directory,
            InstallSecurity.BuildProtectedSecurity(inherit: true));
        try
        {
            staging._custody = ProtectedReadLease.OpenInstallTarget(directory);

            // File indices are grouped by their label pair, so files sharing a label are reported,
            // downloaded and verified as one unit. GroupBy keeps first-appearance order: labels A,
            // B, A at indices 0, 1, 2 give groups [0,2] then [1].
            foreach (var group in Enumerable.Range(0, staging._files.Count)
                         .GroupBy(index => (
                             staging._files[index].LabelFa, staging._files[index].LabelEn)))
            {
                staging.PrepareGroup(group, roots, DesktopRuntimePrerequisite.Text(
                    group.Key.LabelFa, group.Key.LabelEn), progress);
            }
            // The custody lease is checked once more after every group is staged, before the
            // object is handed out.
            staging._custody.RequireCurrent();

            return staging;
        }
        catch
        {
            // Any failure, including InstallAssetDownloadBlocked, deletes what was staged; the
            // bare throw keeps the original stack.
            staging.Dispose();
            throw;
        }
    }

    private void PrepareGroup(
        IEnumerable<int> group,
        string[] roots,
        string label,
        Action<Installer.InstallProgress> progress)
    {
        void Report(string status, double? fraction = null)
        {
            // A null fraction reports an indeterminate step, and the last argument says whether a
            // fraction is present.
            progress?.Invoke(new Installer.InstallProgress(status, fraction, null, fraction.HasValue));
        }

        // Tracks the current phase so the catch below can say where a storage failure happened.
        var stage = InstallAssetStage.ReuseExistingFile;
        try
        {
            Report(DesktopRuntimePrerequisite.Text(
                "بررسی «" + label + "»…", "Checking " + label + "…"));
            // CopyExisting writes the staged file as a side effect; ToArray runs that filter
            // exactly once per index before the missing count is used.
            var missing = group.Where(index => !CopyExisting(
                roots, _files[index], StagingPath(index))).ToArray();
            if (missing.Length != 0)
            {
                stage = InstallAssetStage.DownloadFile;
                var status = DesktopRuntimePrerequisite.Text(
                    "دانلود «" + label + "» از سرور ایران", "Downloading " + label + " from the Iran server");
                // Only files still missing count toward the total, so the bar covers just the
                // bytes to download.
                var total = missing.Sum(index => _files[index].Bytes);
                long downloaded = 0;
                Report(status, 0d);
                foreach (var index in missing)
                {
                    var file = _files[index];
                    // Each callback scales one file's fraction into the group total. With missing
                    // files of 100 and 300 bytes, halfway through the second gives (100 + 0.5 ×
                    // 300) / 400 = 0.625. GetResult blocks until the file is done.
                    Download(file.DownloadUri, StagingPath(index), file.Bytes, label, fraction =>
                        Report(status, (downloaded + fraction * file.Bytes) / total)).GetAwaiter().GetResult();
                    // The lambda captures this variable, so the next file's callbacks start from
                    // the updated count.
                    downloaded += file.Bytes;
                }
                Report(DesktopRuntimePrerequisite.Text(
                    "تایید «" + label + "»…", "Verifying " + label + "…"));
            }

            // Reused and downloaded files alike are rechecked in the staging directory: the lease
            // opens the name at its expected size, then the content hash is compared.
            stage = InstallAssetStage.VerifyStagingFile;
            foreach (var index in group)
            {
                var file = _files[index];
                _custody.OpenFile(StagingName(index), file.Bytes);
                using var verified = File.OpenRead(StagingPath(index));
                if (!DesktopRuntimePayload.Matches(verified, file.Bytes, file.Sha256))
                {
                    throw new InstallAssetDownloadBlocked(label, UiLang.IsEn,
                        InstallAssetProblem.Verification, stage, null, null);
                }
            }
            Report(missing.Length == 0
                ? DesktopRuntimePrerequisite.Text("«" + label + "» از قبل موجود و تایید شده است ✓", "Using the existing verified " + label + " ✓")
                : DesktopRuntimePrerequisite.Text("«" + label + "» تایید و آماده شد ✓", label + " is verified and ready ✓"));
        }
        catch (Exception error) when (InstallAssetTransfer.IsFileProblem(error))
        {
            // Only file-system errors, as IsFileProblem defines them, land here;
            // InstallAssetDownloadBlocked derives straight from Exception and passes through
            // unchanged.
            throw new InstallAssetDownloadBlocked(label, UiLang.IsEn,
                InstallAssetProblem.Storage, stage, error, null);
        }
    }

    /// <summary>
    /// Names depend only on the file's index, so index 3 is always "asset-3" in this directory.
    /// </summary>
    private static string StagingName(int index) => $"asset-{index}";

    private string StagingPath(int index)
    {
        return Path.Combine(_directory, StagingName(index));
    }

    // Any local copy is trusted only after its exact bytes verify.
    private static bool CopyExisting(
        IEnumerable<string> roots,
        InstallAssetPayload.AssetFile file,
        string destination)
    {
        // Roots are tried in order, and the first one holding a matching copy wins. CreateNew
        // throws if the staging file already exists; that IOException reaches PrepareGroup's
        // storage catch.
        foreach (var root in roots)
        {
            using var source = OpenExisting(root, file);
            if (source is null) continue;
            using var target = new FileStream(
                destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // The copy is not hashed here; PrepareGroup's verification loop rechecks the staged
            // file.
            source.CopyTo(target);
            return true;
        }
        return false;
    }

    // The returned stream stays open (it is the verified source being
    // copied); the lease only defends the open itself.
    private static FileStream? OpenExisting(string root, InstallAssetPayload.AssetFile file)
    {
        FileStream? stream = null;
        try
        {
            // The lease on the old root opens the relative path at its expected size before the
            // file is read by its plain path.
            using var source = ProtectedReadLease.OpenInstallTarget(root);
            source.OpenFile(file.Path, file.Bytes);
            stream = File.OpenRead(Path.Combine(
                source.RootPath,
                file.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!DesktopRuntimePayload.Matches(stream, file.Bytes, file.Sha256))
            {
                stream.Dispose();
                return null;
            }
            // The lease is rechecked only after the hash matched, and the stream is rewound
            // because hashing read it to the end.
            source.RequireCurrent();
            stream.Position = 0;
            return stream;
        }
        catch (Exception error) when (InstallAssetTransfer.IsFileProblem(error))
        {
            // A missing or unreadable old copy is not an error; returning null lets the next root,
            // or a download, take over.
            stream?.Dispose();
            return null;
        }
    }

    private static async Task Download(
        Uri url,
        string destination,
        long bytes,
        string label,
        Action<double> progress)
    {
        // Caps one file's whole transfer at 30 minutes. Expiry surfaces as
        // OperationCanceledException, which InstallAssetTransfer reports as a retryable Download
        // problem.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        await InstallAssetTransfer.Download(
            Http,
            url,
            bytes,
            label,
            UiLang.IsEn,
            () => new FileStream(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true),
            progress,
            timeout.Token).ConfigureAwait(false);
    }

    // Copies every file onto the user's fresh install.
    internal void Restore(string destination, Action<long>? copied = null)
    {
        // Throws ObjectDisposedException once Dispose has cleared the lease.
        var custody = _custody ?? throw new ObjectDisposedException(nameof(InstallAssetPrerequisite));
        custody.RequireCurrent();
        // Each file goes to its relative path under destination. CreateNew never overwrites, and
        // ReadWrite lets the same stream be rewound and hashed after the copy. The callback gets
        // each file's byte count only after it verifies.
        for (var index = 0; index < _files.Count; index++)
        {
            var file = _files[index];
            var label = DesktopRuntimePrerequisite.Text(file.LabelFa, file.LabelEn);
            try
            {
                var target = Path.Combine(
                    destination, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                using var source = File.OpenRead(StagingPath(index));
                using var output = new FileStream(
                    target,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None);
                source.CopyTo(output);
                output.Position = 0;
                if (!DesktopRuntimePayload.Matches(output, file.Bytes, file.Sha256))
                {
                    throw new InstallAssetDownloadBlocked(label, UiLang.IsEn,
                        InstallAssetProblem.Verification,
                        InstallAssetStage.RestoreFile, null, null);
                }
                copied?.Invoke(file.Bytes);
            }
            catch (Exception error) when (InstallAssetTransfer.IsFileProblem(error))
            {
                throw new InstallAssetDownloadBlocked(label, UiLang.IsEn,
                    InstallAssetProblem.Storage, InstallAssetStage.RestoreFile, error, null);
            }

        }
        // A final lease check confirms the staging directory still held when copying ended.
        custody.RequireCurrent();
    }

    public void Dispose()
    {
        // The lease is released before deleting. File and directory failures are swallowed, so
        // cleanup never throws for them; Directory.Delete is not recursive and leaves a folder
        // that still holds other entries.
        _custody?.Dispose();
        _custody = null;
        for (var index = 0; index < _files.Count; index++)
        {
            try { File.Delete(StagingPath(index)); }
            catch (Exception error) when (InstallAssetTransfer.IsFileProblem(error)) { }
        }
        try { Directory.Delete(_directory); }
        catch (Exception error) when (InstallAssetTransfer.IsFileProblem(error)) { }
    }
}

// An optional asset could not be downloaded, verified or stored on disk.
internal sealed partial class InstallAssetDownloadBlocked : System.Exception
{
    /// <summary>
    /// Only transfer failures are offered a retry; verification and storage failures stop setup, as
    /// the messages in Describe say.
    /// </summary>
    internal bool CanRetry => Problem == InstallAssetProblem.Download;

    private string _label;
    private bool _english;
    private InstallAssetProblem _problem;
    private InstallAssetStage _stage;

    internal string LogLine => _english
        ? "Could not prepare " + _label + "."
        : "آماده‌سازی «" + _label + "» انجام نشد.";

    /// <summary>
    /// Exact, case-sensitive match of the label string.
    /// </summary>
    internal bool IsFfmpeg => _label == "FFmpeg";

    internal InstallAssetProblem Problem => _problem;
    internal InstallAssetStage Stage => _stage;
    internal uint? ErrorHResult { get; }
    internal int? HttpStatus { get; }
    internal int? SocketError { get; }

    internal string DiagnosticLine
    {
        get
        {
            // Builds text such as "stage=Request reason=Download http=404"; parts whose value is
            // null are left out.
            var line = $"stage={Stage} reason={Problem}";
            if (HttpStatus is { } status)
                line += System.FormattableString.Invariant($" http={status}");
            if (ErrorHResult is { } hresult)
                line += System.FormattableString.Invariant($" hresult=0x{hresult:X8}");
            if (SocketError is { } socket)
                line += System.FormattableString.Invariant($" socket={socket}");
            return line;
        }
    }

    private static string Describe(
        string label,
        bool english,
        InstallAssetProblem problem)
    {
        // Any problem other than Download or Verification gets the disk message.
        return problem switch
        {
            InstallAssetProblem.Download => english
                ? "Downloading " + label + " did not complete. Check your internet connection and select Retry."
                : "دانلود «" + label + "» کامل نشد. اینترنت را بررسی کن و «تلاش دوباره» را بزن.",
            InstallAssetProblem.Verification => english
                ? label + " could not be verified. Setup stopped."
                : "«" + label + "» تایید نشد. نصب متوقف شد.",
            _ => english
                ? label + " could not be prepared on disk. Setup stopped."
                : "آماده‌سازی فایل «" + label + "» روی دیسک انجام نشد. نصب متوقف شد.",
        };
    }

    private static int? FindSocketError(System.Exception failure)
    {
        // Walks the inner-exception chain and returns the first SocketException's native code, or
        // null if there is none.
        for (var current = failure; current is not null; current = current.InnerException)
        {
            if (current is System.Net.Sockets.SocketException socket)
                return socket.NativeErrorCode;
        }
        return null;
    }
}

internal static class InstallAssetTransfer
{
    internal static bool IsFileProblem(System.Exception error)
    {
        // Decides which errors count as storage or file failures; callers use it to tag a Storage
        // problem, to skip an old copy, or to ignore cleanup errors.
        return error is System.IO.IOException
            || error is System.UnauthorizedAccessException
            || error is System.ArgumentException
            || error is System.NotSupportedException
            || error is System.Security.SecurityException;
    }

    internal static async Task Download(
        HttpClient client,
        Uri url,
        long expectedBytes,
        string label,
        bool english,
        Func<Stream> openDestination,
        Action<double> progress,
        CancellationToken cancellation)
    {
        // Starts at Request and becomes DownloadFile once the body is being read, so the outer
        // catch reports the phase that failed.
        var stage = InstallAssetStage.Request;
        try
        {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead streams the body instead of buffering it all in memory.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InstallAssetDownloadBlocked(
                label,
                english,
                InstallAssetProblem.Download,
                InstallAssetStage.Request,
                null,
                response.StatusCode);
        }
        // A Content-Length that differs from the expected size is rejected before any file is
        // created. A response without the header is allowed and is checked by counting bytes
        // instead.
        if (response.Content.Headers.ContentLength is not null &&
            response.Content.Headers.ContentLength != expectedBytes)
        {
            throw new InstallAssetDownloadBlocked(
                label,
                english,
                InstallAssetProblem.Verification,
                InstallAssetStage.Request,
                null,
                null);
        }

        await using var source = await response.Content.ReadAsStreamAsync(
            cancellation).ConfigureAwait(false);
        // The file is opened only after the headers pass, and the finally below always disposes
        // it.
        var destination = openDestination();
        try
        {
        stage = InstallAssetStage.DownloadFile;
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            int read;
            try
            {
                // File-type errors during a network read are transfer failures, so they are tagged
                // Download and can be retried.
                read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            }
            catch (Exception error) when (IsFileProblem(error))
            {
                throw new InstallAssetDownloadBlocked(
                    label,
                    english,
                    InstallAssetProblem.Download,
                    InstallAssetStage.DownloadRead,
                    error,
                    null);
            }

            if (read == 0) break;
            total += read;
            // Checked before writing, so no more than the expected bytes ever reach disk. With
            // 1000 expected, the chunk that pushes the total to 1200 throws unwritten.
            if (total > expectedBytes)
            {
                throw new InstallAssetDownloadBlocked(
                    label,
                    english,
                    InstallAssetProblem.Verification,
                    InstallAssetStage.DownloadVerify,
                    null,
                    null);
            }
            try
            {
                await destination.WriteAsync(
                    buffer.AsMemory(0, read),
                    cancellation).ConfigureAwait(false);
            }
            catch (Exception error) when (IsFileProblem(error))
            {
                throw new InstallAssetDownloadBlocked(
                    label,
                    english,
                    InstallAssetProblem.Storage,
                    InstallAssetStage.DownloadWrite,
                    error,
                    null);
            }
            // Reached only when 0 < total ≤ expectedBytes, so the fraction lies in (0, 1] and
            // never divides by zero.
            progress((double)total / expectedBytes);
        }
        // A body that ends short of the expected size fails here.
        if (total != expectedBytes)
        {
            throw new InstallAssetDownloadBlocked(
                label,
                english,
                InstallAssetProblem.Verification,
                InstallAssetStage.DownloadVerify,
                null,
                null);
        }
        try
        {
            // Buffered bytes are flushed before disposal so write errors are tagged as storage
            // problems, not lost.
            await destination.FlushAsync(cancellation).ConfigureAwait(false);
        }
        catch (Exception error) when (IsFileProblem(error))
        {
            throw new InstallAssetDownloadBlocked(
                label,
                english,
                InstallAssetProblem.Storage,
                InstallAssetStage.DownloadFlush,
                error,
                null);
        }
        }
        finally
        {
            await destination.DisposeAsync().ConfigureAwait(false);
        }
        }
        catch (Exception error) when (error is HttpRequestException or
            WebException or TimeoutException or OperationCanceledException)
        {
            // Transport errors, timeouts and cancellation become a Download problem at the current
            // stage. InstallAssetDownloadBlocked thrown above matches none of these types and
            // passes through.
            throw new InstallAssetDownloadBlocked(
                label,
                english,
                InstallAssetProblem.Download,
                stage,
                error,
                null);
        }
    }
}
