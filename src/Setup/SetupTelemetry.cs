/*
 * Turns installer outcomes into small JSON events and posts them to an endpoint derived from the
 * agent API URL. SetupTelemetry holds a per-attempt id, taken from the environment or freshly
 * made, and a per-day client id cached in the current user's registry. QueueFailure and
 * QueueFinished hand events to Queue, and DeliverAsync serializes and sends them, discarding every
 * error. FinishAfterWindowCloses takes a snapshot of pending deliveries under DeliveryGate and
 * waits briefly for them. SetupFailure reduces exceptions and service start codes to bounded stage
 * and code tokens plus numeric detail, which Description renders as text.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using Microsoft.Win32;
using PhoenixGuardian.App;
using PhoenixGuardian.App.Services;
using static PhoenixGuardian.App.Services.InstallSecurity;

namespace PhoenixGuardian.Setup;

internal sealed partial class SetupTelemetry
{
    /// <summary>
    /// Path under HKEY_CURRENT_USER that holds the ClientDay and ClientDayId values.
    /// </summary>
    private const string Key = @"Software\PhoenixGuardian\SetupDiagnostics";
    /// <summary>
    /// Lock guarding _pendingDeliveries, so a reader never sees a half-updated task reference.
    /// </summary>
    private static readonly object DeliveryGate = new();
    private static Task _pendingDeliveries = Task.CompletedTask;
    /// <summary>
    /// Lazy, so the environment and registry lookup runs once per process, on first use.
    /// </summary>
    private static readonly Lazy<string> ClientDayId = new(GetClientDayId);
    /// <summary>
    /// One client shared by all sends: redirects are off so a POST reaches only the computed
    /// endpoint, cookies are off, and each request is capped at three seconds.
    /// </summary>
    private static readonly Lazy<HttpClient> Client = new(() =>
    {
        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(3)
        };
    });
    /// <summary>
    /// Kept as int flags, and HasQueuedFailure reads them with Volatile.Read so a write from
    /// another thread is seen.
    /// </summary>
    private int _failureQueued;
    private int _successQueued;
    internal string AttemptId { get; }
    internal bool HasQueuedFailure => Volatile.Read(ref _failureQueued) != 0;

    internal SetupTelemetry(bool useBootstrapAttempt = true)
    {
        // Passing false ignores the environment, so every such instance gets a fresh attempt id.
        string? inherited = useBootstrapAttempt
            ? Environment.GetEnvironmentVariable("PG_SETUP_ATTEMPT_ID")
            : null;
        // An inherited value is used only if IsId accepts it, so a malformed environment value is
        // replaced by a new id.
        AttemptId = SetupTelemetryWire.IsId(inherited) ? inherited! : NewId();
    }

    internal void QueueFailure(
        string stage,
        string code,
        SetupTelemetryDetail detail = default) =>
        Queue(stage, "failure", code, detail);

    internal void QueueFailure(SetupFailure issue) =>
        QueueFailure(issue.Stage, issue.Code, issue.Detail);

    internal void QueueFinished(int serviceCode)
    {
        // A service code that classifies as a failure is reported as a failure; success is queued
        // only when FromService returns null.
        if (SetupFailure.FromService(serviceCode) is { } failure)
        {
            QueueFailure(failure);
            return;
        }
        Queue("install", "success", "ok", default);
    }

    internal static void FinishAfterWindowCloses()
    {
        Task pending;
        lock (DeliveryGate)
        {
            pending = _pendingDeliveries;
        }
        // Waits at most 750 ms and then returns whether or not delivery finished; the wait happens
        // outside the lock so queueing is not blocked meanwhile.
        pending.Wait(TimeSpan.FromMilliseconds(750));
    }

    private static string GetClientDayId()
    {
        string? inherited = Environment.GetEnvironmentVariable("PG_SETUP_CLIENT_DAY_ID");
        // An environment value accepted by IsId wins over the registry.
        if (SetupTelemetryWire.IsId(inherited)) return inherited!;
        string candidate = NewId();
        string day = DateTime.UtcNow.ToString(
            "yyyyMMdd",
            CultureInfo.InvariantCulture);
        // The stored id is reused only when ClientDay equals today's UTC date in yyyyMMdd form and
        // the stored id is valid; otherwise the candidate and today's date are written. Any
        // registry error is swallowed and the candidate is returned, so the id then lasts only for
        // this process.
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(Key);
            if (key?.GetValue("ClientDay") as string == day &&
                key.GetValue("ClientDayId") is string stored &&
                SetupTelemetryWire.IsId(stored))
            {
                return stored;
            }
            key?.SetValue("ClientDayId", candidate, RegistryValueKind.String);
            key?.SetValue("ClientDay", day, RegistryValueKind.String);
        }
        catch
        {
        }
        return candidate;
    }

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    private async Task DeliverAsync(
        string stage,
        string outcome,
        string code,
        SetupTelemetryDetail detail)
    {
        try
        {
            Uri? endpoint = SetupTelemetryWire.Endpoint(BuildConfig.DefaultAgentApiUrl);
            // A null endpoint means nothing is sent.
            if (endpoint == null) return;
            // Store installs report the edition as "pcmod" instead of the identity's edition.
            InstallationIdentity identity = InstallationIdentity.Current;
            string? json = SetupTelemetryWire.Serialize(new SetupTelemetryEvent(
                AttemptId,
                ClientDayId.Value,
                identity.IsStore ? "pcmod" : identity.Edition,
                Installer.DisplayVersion(),
                Environment.OSVersion.Version.Build,
                stage,
                outcome,
                code,
                detail));
            // Serialize can return null, in which case the event is dropped.
            if (json == null) return;
            using HttpRequestMessage request = new(HttpMethod.Post, endpoint);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using HttpResponseMessage _ = await Client.Value
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
        }
        catch
        {
        }
    }
}

internal readonly record struct SetupTelemetryEvent(
    string AttemptId,
    string ClientDayId,
    string Edition,
    string Version,
    int OsBuild,
    string Stage,
    string Outcome,
    string Code,
    SetupTelemetryDetail Detail = default);

/// <summary>
/// Each field is optional, and Description prints only the ones that are set.
/// </summary>
internal readonly record struct SetupTelemetryDetail(
    uint? Win32 = null,
    uint? HResult = null,
    int? Socket = null,
    int? Http = null);

internal readonly record struct SetupFailure(
    string Stage,
    string Code,
    SetupTelemetryDetail Detail = default)
{
    internal static SetupFailure FromException(
        Exception error,
        string stage = "managed_install")
    {
        // Blocked asset downloads are mapped directly. For example, an ffmpeg block at
        // ReadResponse gives stage "asset_read_response" and a code of "ffmpeg_" plus the
        // lowercased problem name.
        if (error is InstallAssetDownloadBlocked blocked)
        {
            string category = blocked.Stage switch
            {
                InstallAssetStage.ReuseExistingFile => "reuse_existing_file",
                InstallAssetStage.ResponseHeaders => "response_headers",
                InstallAssetStage.ReadResponse => "read_response",
                InstallAssetStage.CreateStagingFile => "create_staging_file",
                InstallAssetStage.WriteStagingFile => "write_staging_file",
                InstallAssetStage.VerifyStagingFile => "verify_staging_file",
                InstallAssetStage.RestoreFile => "restore_file",
                _ => "unknown"
            };
            string code = blocked.Problem.ToString().ToLowerInvariant();
            if (blocked.IsFfmpeg)
            {
                code = $"ffmpeg_{code}";
            }
            return new SetupFailure(
                $"asset_{category}",
                code,
                new SetupTelemetryDetail(
                    HResult: blocked.ErrorHResult,
                    Socket: BoundSocket(blocked.SocketError),
                    Http: BoundHttp(blocked.HttpStatus)));
        }
        Exception root = error;
        uint? win32 = null;
        int? socket = null;
        int? http = null;
        PathProtectionException? path = null;
        // Walks the inner-exception chain, leaving root at the innermost exception; ??= keeps the
        // outermost value of each kind.
        for (Exception? current = error; current != null; current = current.InnerException)
        {
            root = current;
            if (current is Win32Exception win32Error)
            {
                win32 ??= (uint)win32Error.NativeErrorCode;
            }
            if (current is SocketException socketError)
            {
                socket ??= BoundSocket(socketError.NativeErrorCode);
            }
            if (current is HttpRequestException httpError &&
                httpError.StatusCode is HttpStatusCode status)
            {
                http ??= BoundHttp((int)status);
            }
            if (current is PathProtectionException pathError)
            {
                path ??= pathError;
            }
        }
        // HResult comes from the innermost exception, not the one passed in.
        SetupTelemetryDetail detail = new(
            Win32: win32,
            HResult: (uint)root.HResult,
            Socket: socket,
            Http: http);
        // A PathProtectionException anywhere in the chain takes precedence over every later
        // classification.
        if (path != null)
        {
            string tokenCode = path.Failure switch
            {
                PathFailure.UnsupportedStorage => "unsupported_storage",
                PathFailure.UnsupportedPermissions => "unsupported_permissions",
                PathFailure.UnsafePermissions => "unsafe_permissions",
                PathFailure.Changed => "changed",
                _ => "unreadable"
            };
            return new SetupFailure("path_validation", tokenCode, detail);
        }
        // Only the outer exception is tested here, not the inner chain.
        if (error is DesktopRuntimeBlocked runtime)
        {
            return new SetupFailure(
                "desktop_runtime",
                runtime.Problem.ToString().ToLowerInvariant(),
                detail);
        }
        // Order matters: FileNotFoundException and DirectoryNotFoundException derive from
        // IOException, so they must come before it. A Win32Exception with native code 5 is
        // reported as access_denied.
        string boundedCode = root switch
        {
            UnauthorizedAccessException or SecurityException => "access_denied",
            Win32Exception exception when exception.NativeErrorCode == 5 => "access_denied",
            InvalidDataException => "invalid_data",
            DirectoryNotFoundException or FileNotFoundException => "file_missing",
            IOException => "io_error",
            InvalidOperationException when stage == "path_validation" => "target_rejected",
            InvalidOperationException => "invalid_operation",
            _ => "unexpected"
        };
        return new SetupFailure(stage, boundedCode, detail);
    }

    internal static SetupFailure? FromService(int win32)
    {
        HelperServiceDiag.StartFailure kind = HelperServiceDiag.Classify(win32);
        // Classify returning None means a successful start, so null is returned.
        return kind == HelperServiceDiag.StartFailure.None
            ? null
            : new SetupFailure(
                "service_start",
                HelperServiceDiag.Token(kind).Replace('-', '_'),
                new SetupTelemetryDetail(Win32: (uint)win32));
    }

    internal string Description()
    {
        // For example, stage "install", code "x" and HResult 255 give "stage=install code=x
        // hresult=0x000000FF".
        string result = $"stage={Stage} code={Code}";
        SetupTelemetryDetail detail = Detail;
        if (detail.Win32 is { } win32) result += FormattableString.Invariant(
            $" win32={win32}");
        if (detail.HResult is { } hResult) result += FormattableString.Invariant(
            $" hresult=0x{hResult:X8}");
        if (detail.Socket is { } socket) result += FormattableString.Invariant(
            $" socket={socket}");
        if (detail.Http is { } http) result += FormattableString.Invariant(
            $" http={http}");
        return result;
    }

    /// <summary>
    /// Values outside 0 to 65535, such as -1, become null so they are left out of the event.
    /// </summary>
    private static int? BoundSocket(int? value) =>
        value is >= 0 and <= 65535 ? value : null;

    /// <summary>
    /// Only values from 100 to 599 are kept; anything else becomes null.
    /// </summary>
    private static int? BoundHttp(int? value) =>
        value is >= 100 and <= 599 ? value : null;
}
