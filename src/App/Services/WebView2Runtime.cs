using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace PhoenixGuardian.App.Services;

/// <summary>
/// The WebView2 Evergreen Runtime — make sure it is there and fine.
///
/// Detection reads the EdgeUpdate registration of the runtime and checks that its loader is on
/// disk. When the runtime is missing or broken, the installer URL is asked from our own servers
/// (<c>webview2_info</c>), the installer is downloaded, its Microsoft Authenticode signature is
/// verified, and it is run as <c>/silent /install</c>.
/// </summary>
public static class WebView2Runtime
{
    // The product GUID of the Evergreen Runtime.
    public const string ClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    public static string? AgentApiUrl;
    public static string? AccountApiUrl;

    private const string ClientsPath =
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + ClientGuid;

    private const string ClientStatePath =
        @"SOFTWARE\Microsoft\EdgeUpdate\ClientState\" + ClientGuid;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // Sent as the User-Agent of every request this class makes.
    private const string BootstrapUserAgent = "PhoenixGuardian-WebView2Bootstrap";

    // ------------------------------------------------------------------
    // Detection
    // ------------------------------------------------------------------

    /// <summary>
    /// Missing / present-but-broken / fine.
    ///
    /// Reads more than one registry view and more than one root (HKLM x32, HKLM x64, HKCU), so a
    /// copy installed for the other bitness or for a per-user profile is still seen.
    /// </summary>
    public static Detection Detect()
    {
        // Only the first registration found is used, so a later hive that may differ is never
        // consulted.
        var (version, location) = ReadRegistration();
        if (string.IsNullOrWhiteSpace(version))
            return new Detection(RuntimeState.Missing, null, null);

        // A registration whose folder is gone is not "runtime 100 % installed" — the loader will fail.
        if (!RuntimeFilesPresent(location, version!))
            return new Detection(RuntimeState.Broken, version, location);

        return new Detection(RuntimeState.Ok, version, location);
    }

    /// <summary>First (version, location) found across hives. Null version — not registered.</summary>
    private static (string? version, string? location) ReadRegistration()
    {
        var probes = new (RegistryHive hive, RegistryView view)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Default),
        };

        foreach (var (hive, view) in probes)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(ClientsPath);
                if (key == null) continue;

                if (key.GetValue("pv") is not string pv || string.IsNullOrWhiteSpace(pv) || pv == "0.0.0.0")
                    continue;

                var location = key.GetValue("location") as string;
                return (pv.Trim(), string.IsNullOrWhiteSpace(location) ? null : location!.Trim());
            }
            catch
            {
                // No access / key absent — try the next view.
            }
        }
        return (null, null);
    }

    /// <summary>
    /// A version registered is not enough: Evergreen keeps one folder per version and the loader
    /// needs <c>msedgewebview2.exe</c> in it, so the exe is the only thing checked.
    /// </summary>
    private static bool RuntimeFilesPresent(string? location, string pv)
    {
        try
        {
            var roots = new List<string>();

            // Registered location, if any (it can point at the root above the version folder).
            if (!string.IsNullOrWhiteSpace(location))
            {
                roots.Add(location!);
            }

            // Standard install root, also checked when the registration has no location.
            var fallback = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application");
            roots.Add(fallback);

            // 1) The registered version folder itself.
            foreach (var root in roots)
            {
                if (File.Exists(Path.Combine(root, pv, "msedgewebview2.exe")))
                    return true;
            }

            // 2) Some other version folder that carries the loader (registration is stale).
            foreach (var root in roots.Where(System.IO.Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var child in System.IO.Directory.EnumerateDirectories(root))
                {
                    if (File.Exists(Path.Combine(child, "msedgewebview2.exe")))
                        return true;
                }
            }
        }
        catch
        {
            // Treat as missing.
        }
        return false;
    }

    /// <summary>
    /// Removes a registration the machine no longer backs with files (Broken), so that the
    /// installer does not treat the runtime as already installed.
    /// </summary>
    public static void RemoveOrphanedRegistration(Action<string>? log = null)
    {
        var probes = new (RegistryHive hive, RegistryView view)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Default),
        };

        foreach (var (hive, view) in probes)
        {
            foreach (var path in new[] { ClientsPath, ClientStatePath })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    // The probe key is disposed before the delete so no handle on the subkey stays
                    // open during DeleteSubKeyTree.
                    using (var existing = baseKey.OpenSubKey(path))
                    {
                        // Absent keys are skipped without a log line, so only real deletions and
                        // failures are reported.
                        if (existing == null) continue;
                    }

                    baseKey.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
                    log?.Invoke($"WebView2: removed orphaned key [{hive}/{view}] {path}");
                }
                catch (Exception ex)
                {
                    log?.Invoke($"WebView2: remove key failed [{hive}/{view}] {path}: {ex.GetType().Name}");
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Where the info comes from
    // ------------------------------------------------------------------

    private static Uri OutboundHost => new(
        ReleaseIdentity.Current.AccountEndpoint ?? BuildConfig.DefaultAgentApiUrl);

    /// <summary>
    /// The route to use for a target; a host we do not know of takes the route of the App's own
    /// endpoint.
    /// </summary>
    private static string RouteFor(Uri target)
    {
        // A candidate that is one of our own hosts takes THAT host's choice; anything else is asked
        // over the App's own endpoint.
        return ServerRouteService.CurrentFor(IsOurHost(target.Host) ? target : OutboundHost);
    }

    private static bool IsOurHost(string host) => ApiOnSameHost(host) is not null;

    private static Uri? ApiOnSameHost(string host)
    {
        // Account URLs are checked before agent URLs, so a host shared by both returns the account
        // URL.
        foreach (var api in BuildConfig.DefaultAccountApiUrls.Concat(BuildConfig.DefaultAgentApiUrls))
        {
            if (Uri.TryCreate(api, UriKind.Absolute, out var u) &&
                string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase))
                return u;
        }
        return null;
    }

    /// <summary>The client that asks for the runtime URL, taken from the route of the target.</summary>
    private static HttpClient InfoHttpFor(Uri target)
        => ServerRouteService.ClientFor(RouteFor(target));

    /// <summary>
    /// The client that downloads the installer, taken from the route of the target. Everything
    /// downloaded is verified against Microsoft's Authenticode signature before it is executed.
    /// </summary>
    private static HttpClient DownloadHttpFor(Uri target)
        => ServerRouteService.DownloadClientFor(RouteFor(target));

    /// <summary>The request body used to probe a route to the accounts server.</summary>
    private static string RouteProbeJson
        => ReleaseIdentity.Current.AccountRequest("{\"action\":\"route_probe\"}", AppInfo.Version);

    /// <summary>
    /// Where to ask, in order: the given account URL, the built-in account URLs, the given agent
    /// URL, the built-in agent URLs. Only HTTPS URLs are kept, each once.
    /// </summary>
    public static IReadOnlyList<string> InfoEndpoints(string accountApiUrl, string agentApiUrl)
    {
        var list = new List<string>();
        void Add(string? candidate)
        {
            var c = (candidate ?? string.Empty).Trim();
            if (c.Length == 0)
            {
                return;
            }

            if (!Uri.TryCreate(c, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!list.Contains(c, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(c);
            }
        }

        Add(accountApiUrl);
        foreach (var url in BuildConfig.DefaultAccountApiUrls)
        {
            Add(url);
        }

        Add(agentApiUrl);
        foreach (var url in BuildConfig.DefaultAgentApiUrls)
        {
            Add(url);
        }

        return list;
    }

    /// <summary>
    /// Asks each endpoint in turn for the runtime URL. An endpoint that cannot be reached gets a
    /// route search and one more try; the first URL named is returned, or null when none names one.
    /// </summary>
    public static async Task<string?> FetchRuntimeUrlAsync(
        IEnumerable<string> endpoints,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        foreach (var endpoint in endpoints)
        {
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var api))
            {
                continue;
            }

            var (reachable, url) = await AskEndpointAsync(api, ct).ConfigureAwait(false);
            if (!reachable)
            {
                log?.Invoke("WebView2: [" + api.Host + "] unreachable on current route, searching…");
                try
                {
                    // A failed route search is ignored because the second ask decides; only
                    // cancellation is passed on.
                    await ServerRouteService.SearchAsync(api, RouteProbeJson).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }

                (reachable, url) = await AskEndpointAsync(api, ct).ConfigureAwait(false);
            }

            if (!string.IsNullOrWhiteSpace(url))
            {
                log?.Invoke("WebView2: runtime url from [" + api.Host + "]");
                return url;
            }

            // Each endpoint that gives no URL is logged and the next one is tried.
            log?.Invoke(reachable
                ? "WebView2: [" + api.Host + "] answered with no runtime url"
                : "WebView2: [" + api.Host + "] not reachable");
        }

        return null;
    }

    /// <summary>
    /// Returns <c>(reachable, url)</c> for one target. <c>url</c> is the server's answer, null when
    /// it named none or named one that is not HTTPS; a server that does not answer is reported as
    /// not reachable.
    /// </summary>
    private static async Task<(bool reachable, string? url)> AskEndpointAsync(Uri api, CancellationToken ct)
    {
        // A non-HTTPS endpoint is reported as unreachable, which still triggers a route search and
        // a second ask.
        if (!string.Equals(api.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return (false, null);
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, api)
            {
                Content = new StringContent(
                    ReleaseIdentity.Current.AccountRequest("{\"action\":\"webview2_info\"}", AppInfo.Version),
                    Encoding.UTF8,
                    "application/json")
            };
            req.Headers.UserAgent.ParseAdd(BootstrapUserAgent);

            using var resp = await InfoHttpFor(api).SendAsync(req, ct).ConfigureAwait(false);
            // A non-success status is still an answer, so the endpoint counts as reachable and no
            // route search follows.
            if (!resp.IsSuccessStatusCode)
            {
                return (true, null);
            }

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var info = JsonSerializer.Deserialize<RuntimeInfoResponse>(body, JsonOpts);

            var url = info?.Url?.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                return (true, null);
            }

            // Only an HTTPS URL is accepted; the download is signature-checked before it runs.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
                !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return (true, null);
            }

            return (true, url);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Ours was cancelled — not an answer about the server.
            throw;
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Checks that a URL serves the file with a small ranged GET instead of HEAD. Returns success,
    /// the status code, and the full size when the server tells it.
    /// </summary>
    public static async Task<(bool ok, int statusCode, long? contentLength)> ProbeDownloadableAsync(
        string url,
        CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target))
        {
            return (false, 0, null);
        }

        try
        {
            // Ranged GET: a server that serves the file at all answers 206 with the full size.
            using var req = new HttpRequestMessage(HttpMethod.Get, target);
            req.Headers.UserAgent.ParseAdd(BootstrapUserAgent);
            // Bytes 0 to 1023 only; the full size comes from Content-Range when the server honours
            // the range, else from Content-Length.
            req.Headers.Range = new RangeHeaderValue(0, 1023);

            using var resp = await DownloadHttpFor(target)
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var total = resp.Content.Headers.ContentRange?.Length ?? resp.Content.Headers.ContentLength;
            // A 200 to the ranged request still counts as ok.
            return (resp.IsSuccessStatusCode, (int)resp.StatusCode, total);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Ours was cancelled — not an answer about the host.
            throw;
        }
        catch
        {
            return (false, 0, null);
        }
    }

    /// <summary>
    /// Downloads to a <c>.part</c> file with a progress callback and resume support: a leftover
    /// partial from a previous run keeps its bytes and the transfer is finished with a Range
    /// request. A server that refuses the Range (200 instead of 206) starts over, rather than
    /// appending a whole file after a half.
    /// </summary>
    public static async Task DownloadAsync(
        string url,
        string destPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        var part = destPath + ".part";

        // A .part left by an interrupted run is resumed from its current length.
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd(BootstrapUserAgent);
        if (have > 0)
        {
            req.Headers.Range = new RangeHeaderValue(have, null);
        }

        using var resp = await DownloadHttpFor(new Uri(url))
            .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // Resume asked but not granted: a 200 here carries the whole file, and appending it to the
        // partial bytes would corrupt it, so the partial is dropped and the body written from
        // zero.
        if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
        {
            // Resume refused: restart from zero.
            if (!resp.IsSuccessStatusCode)
            {
                // 416: the partial already reaches the end (or past it) and can never be resumed,
                // so it is dropped and the next try downloads from zero.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    TryDelete(part);
                }

                throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
            }

            TryDelete(part);
            have = 0;
        }
        else if (!resp.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
        }

        // Total counts the bytes already on disk plus what this response sends, e.g. 3 MB kept
        // plus a 206 with Content-Length 97 MB gives 100 MB. With no Content-Length the total is
        // just the kept bytes and Fraction is clamped to 1.
        var total = have + (resp.Content.Headers.ContentLength ?? 0);
        var done = have;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long window = 0;
        double speed = 0;

        void Report()
        {
            progress?.Report(new DownloadProgress(done, total, speed));
        }

        Report();

        // The output stream is closed before the move below, because File.Move fails while the
        // .part file is still open.
        await using (var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var output = new FileStream(
                         part,
                         have > 0 ? FileMode.Append : FileMode.Create,
                         FileAccess.Write,
                         FileShare.None,
                         64 * 1024))
        {
            var buffer = new byte[64 * 1024];
            int n;
            while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;
                window += n;

                // Speed is recomputed at most every 200 ms; e.g. 1 MB in 250 ms gives 4 MB/s,
                // blended 40 % into the previous figure.
                if (sw.ElapsedMilliseconds >= 200)
                {
                    // Exponential smoothing so the readout does not jitter with every chunk.
                    speed = (0.6 * speed) + (0.4 * (window * 1000.0 / sw.ElapsedMilliseconds));
                    window = 0;
                    sw.Restart();
                    Report();
                }
            }
        }

        // Zero speed on the last report tells the caller the transfer has ended.
        speed = 0;
        Report();

        // File.Move without overwrite throws when the target exists, so an old installer is
        // removed first.
        TryDelete(destPath);
        File.Move(part, destPath);
    }

    // ------------------------------------------------------------------
    // Signature + install
    // ------------------------------------------------------------------

    /// <summary>
    /// Valid Authenticode signature **and** issued to Microsoft — the gate before executing whatever
    /// arrived.
    /// </summary>
    public static bool VerifyMicrosoftSigned(string filePath, out string reason)
    {
        reason = string.Empty;
        try
        {
            // Microsoft's own embedded signature: exact, and it is what the OS loader checks anyway.
            var trust = WinVerifyTrustFile(filePath);
            // Any non-zero result from WinVerifyTrust is a failed trust verdict; the code is kept
            // in hex in the reason so it can be matched against Win32 error values.
            if (trust != 0)
            {
                reason = $"WinVerifyTrust=0x{trust:X8}";
                return false;
            }

            // The subject check runs only after WinVerifyTrust passed, so the certificate read
            // here belongs to a signature that already verified.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            var subject = cert.Subject ?? string.Empty;
            // A substring match on the subject, so any subject containing the name passes, such as
            // "CN=Microsoft Corporation, O=Microsoft Corporation, …".
            if (subject.IndexOf("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) < 0)
            {
                reason = "signer not Microsoft: " + subject;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            reason = "verify error: " + ex.GetType().Name;
            return false;
        }
    }

    // ------------------------------------------------------------------
    // WinVerifyTrust — P/Invoke (System.Security.Cryptography.X509Certificates has no entry for it)
    // ------------------------------------------------------------------

    private static readonly Guid ActionGenericVerifyV2 =
        new("{00AAC56B-CD44-11D0-8CC2-00C04FC295EE}");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    // WINTRUST_ACTION_GENERIC_VERIFY_V2; hex values below are the Win32 defines.

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WINTRUST_DATA data);

    internal static uint WinVerifyTrustFile(string filePath)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath
        };

        // WINTRUST_DATA is passed by ref to WinVerifyTrust, so its default sequential layout must
        // match the native struct field for field; cbStruct tells the native side which size it
        // received.
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = 2,                 // WTD_UI_NONE — silent
            fdwRevocationChecks = 0,        // WTD_REVOKE_NONE
            dwUnionChoice = 1,              // WTD_CHOICE_FILE
            dwStateAction = 1               // WTD_STATEACTION_VERIFY
        };

        // pFile must point at unmanaged memory holding the marshalled WINTRUST_FILE_INFO; the
        // block is freed only after both WinVerifyTrust calls, because the close call still uses
        // it.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            data.pFile = fileInfoPtr;

            var result = WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref data);

            // Close the verification regardless of the verdict (WTD_STATEACTION_CLOSE).
            data.dwStateAction = 2;
            WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref data);

            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Runs the installer silently and returns its exit code (-1 when it could not be started).
    /// <see cref="Detect"/> after it is the other signal.
    /// </summary>
    public static int RunInstaller(string installerExe, Action<string>? log = null)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(installerExe, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            // Process.Start returns null only when no new process was started; that is reported as
            // -1, like an exception.
            using var process = System.Diagnostics.Process.Start(psi);
            if (process == null)
            {
                return -1;
            }

            // Waits without a timeout, so a hung installer blocks the caller.
            process.WaitForExit();
            log?.Invoke($"WebView2: installer exit code {process.ExitCode}");
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            log?.Invoke("WebView2: run installer failed: " + ex.GetType().Name + " " + ex.Message);
            return -1;
        }
    }

    // ------------------------------------------------------------------
    // Outcome of an Ensure run
    // ------------------------------------------------------------------

    public enum EnsureOutcome
    {
        /// <summary>Runtime was already OK; nothing was downloaded or run.</summary>
        AlreadyOk,
        /// <summary>Runtime was missing and is now installed and registered.</summary>
        Installed,
        /// <summary>Runtime was registered but broken (folder removed) and has been repaired.</summary>
        Repaired,
        /// <summary>No server named a runtime URL.</summary>
        NoUrl,
        /// <summary>Download of the installer failed, also after the retry.</summary>
        DownloadFailed,
        /// <summary>Downloaded file is not validly signed by Microsoft.</summary>
        VerifyFailed,
        /// <summary>Installer ran but exited non-zero.</summary>
        InstallFailed,
        /// <summary>Installer exited 0 but the runtime is still not healthy.</summary>
        StillBroken,
    }

    public enum RuntimeState
    {
        Missing,
        Broken,
        Ok,
    }

    /// <summary>What the App needs around an Ensure run: endpoints, progress reporting and the temp folder.</summary>
    public sealed class EnsureContext
    {
        /// <summary>The account API URL, asked first.</summary>
        public string AccountApiUrl { get; init; } = "";
        public string AgentApiUrl { get; init; } = "";
        public Action<string>? Status { get; init; }
        public IProgress<DownloadProgress>? Download { get; init; }
        public Action<string>? Log { get; init; }
        public string? TempDir { get; init; }

        /// <summary>
        /// May Ensure run <see cref="RemoveOrphanedRegistration"/> before repairing a
        /// <see cref="RuntimeState.Broken"/> runtime?
        /// </summary>
        public bool AllowRegistryRepair { get; init; } = true;
    }

    /// <summary>
    /// Detect first; download and install only when the runtime is <see cref="RuntimeState.Missing"/>
    /// or <see cref="RuntimeState.Broken"/>, and then verify the download is <b>Microsoft-signed</b>
    /// before it is ever run.
    /// </summary>
    public static async Task<EnsureOutcome> EnsureAsync(
        EnsureContext ctx,
        CancellationToken ct = default)
    {
        var log = ctx.Log;
        var initial = Detect();
        log?.Invoke($"WebView2: detected state={initial.State} version={initial.Version ?? "-"}");
        if (initial.State == RuntimeState.Ok)
        {
            return EnsureOutcome.AlreadyOk;
        }

        // Captured before the install so the result can tell a repair from a fresh install.
        var repairing = initial.State == RuntimeState.Broken;

        ctx.Status?.Invoke("Getting install info…");
        var runtimeUrl = await FetchRuntimeUrlAsync(InfoEndpoints(ctx.AccountApiUrl, ctx.AgentApiUrl), log, ct)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(runtimeUrl))
        {
            log?.Invoke("WebView2: no runtime URL configured on server");
            return EnsureOutcome.NoUrl;
        }

        // Runs only after a URL was obtained, so a machine with no reachable server keeps its
        // registration as it was.
        if (repairing && ctx.AllowRegistryRepair)
        {
            // Clear the stale key first, otherwise the installer sees "already installed" and
            // exits without putting the files back.
            ctx.Status?.Invoke("Cleaning broken install…");
            RemoveOrphanedRegistration(log);
        }

        // Without a TempDir, a per-edition folder under the user temp path is used.
        var dir = ctx.TempDir
                  ?? Path.Combine(Path.GetTempPath(), StoreEdition.DataFolder + "WebView2");
        var dest = Path.Combine(dir, "MicrosoftEdgeWebView2RuntimeInstaller.exe");

        ctx.Status?.Invoke("Downloading runtime…");
        try
        {
            await DownloadAsync(runtimeUrl, dest, ctx.Download, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke("WebView2: download failed: " + ex.GetType().Name + " " + ex.Message);
            // A retry after a route search only makes sense when the download host is one of the
            // built-in API hosts; any other host fails after the first try.
            var api = ApiOnSameHost(new Uri(runtimeUrl).Host);
            if (api is null)
            {
                return EnsureOutcome.DownloadFailed;
            }

            ctx.Status?.Invoke("Retrying download…");
            try
            {
                await ServerRouteService.SearchAsync(api, RouteProbeJson).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }

            try
            {
                await DownloadAsync(runtimeUrl, dest, ctx.Download, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex2)
            {
                log?.Invoke("WebView2: download retry failed: " + ex2.GetType().Name + " " + ex2.Message);
                return EnsureOutcome.DownloadFailed;
            }
        }

        ctx.Status?.Invoke("Verifying signature…");
        if (!VerifyMicrosoftSigned(dest, out var signReason))
        {
            log?.Invoke("WebView2: signature check FAILED: " + signReason);
            TryDelete(dest);
            return EnsureOutcome.VerifyFailed;
        }

        ctx.Status?.Invoke("Installing runtime…");

        // The installer can exit 0 while leaving the runtime unusable — Detect() decides.
        var code = RunInstaller(dest, log);
        // The installer is deleted whatever its exit code, so a later run downloads it again.
        TryDelete(dest);

        var after = Detect();
        log?.Invoke($"WebView2: after install state={after.State} version={after.Version ?? "-"} (installerExit={code})");
        // Detect decides success even when the installer failed; a non-zero exit only separates
        // InstallFailed from StillBroken when the runtime is still not Ok.
        return after.State == RuntimeState.Ok
            ? repairing ? EnsureOutcome.Repaired : EnsureOutcome.Installed
            : code == 0 ? EnsureOutcome.StillBroken : EnsureOutcome.InstallFailed;
    }

    /// <summary>
    /// Installs / repairs from an installer already on disk: verifies its Microsoft Authenticode
    /// signature, optionally clears the registration, runs it and checks the result.
    /// </summary>
    public static EnsureOutcome ApplyLocalFile(string installerExe, bool repair, Action<string>? log = null)
    {
        // A missing file is reported as InstallFailed, since there is no separate outcome for it.
        if (!File.Exists(installerExe))
        {
            log?.Invoke("WebView2 apply: installer file missing");
            return EnsureOutcome.InstallFailed;
        }

        if (!VerifyMicrosoftSigned(installerExe, out var signReason))
        {
            log?.Invoke("WebView2 apply: signature check FAILED: " + signReason);
            return EnsureOutcome.VerifyFailed;
        }

        // Unlike EnsureAsync, the registration is cleared whenever repair is asked, with no check
        // of the current state.
        if (repair)
        {
            RemoveOrphanedRegistration(log);
        }

        var code = RunInstaller(installerExe, log);
        var after = Detect();
        log?.Invoke($"WebView2 apply: after state={after.State} (installerExit={code})");
        if (after.State == RuntimeState.Ok)
        {
            return repair ? EnsureOutcome.Repaired : EnsureOutcome.Installed;
        }

        return code == 0 ? EnsureOutcome.StillBroken : EnsureOutcome.InstallFailed;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Leaked temp file, not a failure.
        }
    }

    public readonly record struct Detection(RuntimeState State, string? Version, string? Location);

    public readonly record struct DownloadProgress(long DoneBytes, long TotalBytes, double BytesPerSec)
    {
        /// <summary>Null while the size is not known yet — the caller shows an indeterminate bar.</summary>
        public double? Fraction => TotalBytes > 0 ? Math.Clamp((double)DoneBytes / TotalBytes, 0, 1) : null;
    }

    private sealed class RuntimeInfoResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }
        [JsonPropertyName("url")]
        public string? Url { get; set; }
    }
}
