using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace PhoenixGuardian.App.Services;

/// <summary>
/// How each agent server API is reached, one route per API host.
///
/// A route needs no user interaction: candidate routes are probed with a
/// small, non-mutating request, tier by tier, and the first one that genuinely
/// reaches our own server wins. Every later API call uses that winner, so the
/// probe cost is paid once per host. A page's status code alone is not enough:
/// avast Mail Shield returns an HTTP page for email-looking requests, so the
/// probe also demands our JSON response shape. A port that answers HTTP but is
/// not our server - the usual sign of a filter or portal sitting in between -
/// is therefore never chosen.
///
/// Announced *loudly* in the log: a route that routes traffic somewhere else is
/// the first thing anyone suspects, so it must always be visible.
/// </summary>
public static class ServerRouteService
{
    public const string Direct = "direct";

    // Resolves the Windows/PAC proxy configured at the probed URL.
    public const string SystemProxy = "system";

    private static readonly Lazy<RefreshableSystemProxy> SystemResolver =
        new(() => new RefreshableSystemProxy(WebRequest.GetSystemWebProxy()));

    private static readonly ConcurrentDictionary<string, DiagnosticStateGate<string>>
        FailureSummaries = new(StringComparer.OrdinalIgnoreCase);

    // Ports that local proxy clients commonly listen on.
    private static readonly int[] KnownProxyPorts =
    {
        1080, 1081, 1087, 2080, 2081, 2801, 7890, 7891, 7897, 8080, 8086, 8118, 9050,
        10808, 10809, 10810, 12334, 12335, 20172,
    };

    // Short deadline per candidate, so a black-holed proxy cannot stall startup.
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(6);

    // Only one search runs per host: a caller arriving while one is running
    // gets no route at once instead of starting its own candidate storm.
    // Successes are cached in Routes; a new search for the same host is
    // refused until the cooldown after the last one has passed.
    private static readonly TimeSpan SearchCooldown = TimeSpan.FromSeconds(20);
    private static readonly ConcurrentDictionary<string, HttpClient> Clients =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, HttpClient> DownloadClients =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> SearchGates =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> Routes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, DateTime> LastSearchUtc =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, bool> Exhausted =
        new(StringComparer.OrdinalIgnoreCase);
    // Host keys are kept in their ASCII (IDN) form.
    private static readonly IdnMapping Idn = new();
    // Guards route.txt: the first-use load and every save, so they never interleave.
    private static readonly object RouteFileGate = new();
    private static volatile bool _loaded;

    /// <summary>
    /// Re-resolve the Windows/PAC proxy WITHOUT flushing the route table:
    /// drop only the search cooldown so the next search for
    /// <paramref name="host"/> may run at once, keeping any route already in
    /// use. Used when one API call skipped a dead route - the winner may be
    /// stale (switched apps, new PAC file).
    /// </summary>
    internal static void RefreshSystemProxy(string host)
    {
        // If re-reading the proxy settings throws, the previous inner proxy stays in use.
        try { SystemResolver.Value.Replace(WebRequest.GetSystemWebProxy()); } catch { }
        // Only this host's cooldown is lifted. Its route, Exhausted flag and cached clients are
        // kept.
        LastSearchUtc.TryRemove(NormalizeKey(host), out _);
    }

    private static SemaphoreSlim GateFor(string host) =>
        SearchGates.GetOrAdd(host, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// The route currently being <em>used</em> for an exact agent API host,
    /// without starting a network search. A host without a proven route uses
    /// the Windows proxy settings; procurement, download and the
    /// protected-session preflight own discovery explicitly.
    /// </summary>
    public static string CurrentFor(string host)
    {
        EnsureLoaded();
        // Returns without any network activity. A host with no proven route reports SystemProxy.
        return Routes.TryGetValue(NormalizeKey(host), out var route) ? route : SystemProxy;
    }

    public static string CurrentFor(Uri endpoint) => CurrentFor(endpoint.Host);

    private static string NormalizeKey(string host)
    {
        // A trailing dot is dropped, so "a.example." and "a.example" share one key. A null or
        // empty host stays empty, and a name IdnMapping rejects is kept as given.
        var key = (host ?? string.Empty).TrimEnd('.');
        if (key.Length == 0) return key;
        try { return Idn.GetAscii(key); }
        catch { return key; }
    }

    // Resume the last chosen route on the first call of a session, so the app
    // does not re-probe (and possibly stall on) every route at every startup.
    private static void EnsureLoaded()
    {
        // The flag is set once the saved routes are in the table, and a caller arriving meanwhile
        // waits for them; a missing or unreadable file is not retried later in the process.
        if (_loaded) return;
        lock (RouteFileGate)
        {
            if (_loaded) return;
            foreach (var (host, route) in LoadSaved())
            {
                // Saved routes only seed the table, and a later search result overwrites them.
                Routes[host] = route;
                LogService.Info(
                    $"Route: starting on the saved route '{Describe(route)}' for {host}");
            }
            _loaded = true;
        }
    }

    /// <summary>
    /// A cached client per route, built once: <see cref="HttpClient"/> pools
    /// connections, and the pooled ones are the thing that goes stale after the
    /// kind of network change that also changes the chosen route.
    /// </summary>
    public static HttpClient ClientFor(string route) =>
        Clients.GetOrAdd(route, BuildClient);

    /// <summary>
    /// The route's download-profile client: no response decompression, and
    /// separate for the same reason as in <see cref="FrameworkProvisioningService"/>
    /// - a route probed and warmed on the API profile may not carry a large
    /// archive well.
    /// </summary>
    public static HttpClient DownloadClientFor(string route) =>
        DownloadClients.GetOrAdd(route, BuildDownloadClient);

    public static bool IsProxyRoute(string route) =>
        !string.Equals(route, Direct, StringComparison.OrdinalIgnoreCase);

    public static bool IsExplicitProxyRoute(string route) =>
        IsProxyRoute(route) && !string.Equals(route, SystemProxy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the last <see cref="SearchAsync"/> for a host ran to completion
    /// and found nothing - a *proven* route failure, not a temporary condition
    /// such as cancellation. Lets a caller worth protecting (the download path)
    /// skip a pointless second search instead of spending the search cooldown.
    /// </summary>
    public static bool WasSearchExhausted(string host) =>
        Exhausted.TryGetValue(NormalizeKey(host), out var exhausted) && exhausted;

    /// <summary>
    /// How a route is shown in the log: "socks5://127.0.0.1:12335",
    /// "windows proxy settings" or "direct" - never the raw tag, which meant
    /// nothing to someone reading a log.
    /// </summary>
    public static string Describe(string route)
    {
        switch (route)
        {
            case Direct:
                return Direct;
            case SystemProxy:
                return "windows proxy settings";
        }

        if (!Uri.TryCreate(route, UriKind.Absolute, out var parsed))
        {
            return "invalid-route";
        }

        // Only scheme, host and port are shown, so any user info or path in a route URI never
        // reaches the log.
        return $"{parsed.Scheme}://{parsed.Host}:{parsed.Port}";
    }

    /// <summary>
    /// A probe result: one candidate route and how it did.
    /// </summary>
    public readonly record struct ProbeResult(string Route, bool Ok, long Ms, string Note);

    /// <summary>
    /// Find a working route to the agent server and remember the winner.
    /// Returns null when a search for the host is already running, when the
    /// last one was within the cooldown, or when no route worked.
    /// <paramref name="probeJson"/> must be a *valid but meaningless* agent
    /// report, e.g. {"hostname":""} - the server answers it with ok:false, which
    /// still proves a real route. It must NOT be just "{}" or some other
    /// non-JSON: avast then returns "Portal for validation of email
    /// attachments" as an HTTP/200 page.
    /// Every API path carries the protocol's JSON content type (see
    /// <see cref="ApiClient.PostAsync(string,string)"/>), so the corrupting
    /// email filters no longer fire on them.
    /// </summary>
    public static async Task<string?> SearchAsync(Uri endpoint, string probeJson)
    {
        var host = NormalizeKey(endpoint.Host);
        var gate = GateFor(host);
        // A zero timeout never waits: a caller arriving while this host's search is running gets
        // null at once instead of queuing behind it.
        if (!await gate.WaitAsync(0).ConfigureAwait(false)) return null;

        try
        {
            if (LastSearchUtc.TryGetValue(host, out var last) &&
                DateTime.UtcNow - last < SearchCooldown)
                return null;
            // The stamp is written before any probing, so a search that finds nothing still starts
            // the 20-second cooldown, and only RefreshSystemProxy or ResetClients lifts it early.
            LastSearchUtc[host] = DateTime.UtcNow;
            var tiers = CandidateTiers(host);
            var failures = new List<ProbeResult>();
            string? winner = null;
            foreach (var tier in tiers)
            {
                winner = await RaceAsync(tier, endpoint, probeJson, failures).ConfigureAwait(false);
                if (winner != null) break;
            }

            // Written only when a search ran to the end. The gate and cooldown returns above leave
            // the previous Exhausted value as it was.
            Exhausted[host] = winner == null;
            if (winner == null)
            {
                // Sorting by route makes the summary independent of the order in which probes
                // finished, so the same failures in a different order yield the same string.
                var summary = string.Join("|", failures.OrderBy(static f => f.Route, StringComparer.Ordinal)
                    .Select(f => Describe(f.Route) + ":" + f.Note));
                var summaryGate = FailureSummaries.GetOrAdd(host, _ => new DiagnosticStateGate<string>());
                if (summaryGate.Changed(summary, Environment.TickCount64, 60_000))
                    LogService.Warn($"Route: [{host}] no working path; {FailureSummary(failures)}");
                return null;
            }
            FailureSummaries.TryRemove(host, out _);

            // CurrentFor falls back to SystemProxy, so a first winner of "system" for a host logs
            // no switch, while any other first winner does.
            var current = CurrentFor(host);
            if (!string.Equals(winner, current, StringComparison.OrdinalIgnoreCase))
                LogService.Warn(
                    $"Route: [{host}] switching from '{Describe(current)}' to '{Describe(winner)}'");
            Routes[host] = winner;
            // The whole table is rewritten, not only this host's line.
            SaveAll();
            return winner;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A real connection to this host succeeded: the route it was reached on
    /// works. Marks the host Exhausted=false and forgets its failure summary,
    /// without touching the search cooldown.
    /// </summary>
    public static void NoteHostReachable(string host)
    {
        var key = NormalizeKey(host);
        // Writes only when the host was unknown or marked exhausted. An already-reachable host is
        // left untouched.
        if (!Exhausted.TryGetValue(key, out var exhausted) || exhausted)
        {
            Exhausted[key] = false;
            FailureSummaries.TryRemove(key, out _);
        }
    }

    // Lowest-cost route first: the current route, working without any proxy
    // and the user's own Windows/PAC proxy settings come before the local
    // proxy-client ports a random local process may also occupy. Tiers are
    // tried in order and the next tier is only raced when the previous one
    // produced no winner.
    private static async Task<string?> RaceAsync(
        List<string> tier,
        Uri endpoint,
        string probeJson,
        List<ProbeResult> failures)
    {
        using var cts = new CancellationTokenSource();
        // Each task maps back to its route. Routes in a tier are already distinct, so no two tasks
        // share a route.
        var tasks = tier.ToDictionary(route => ProbeAsync(route, endpoint, probeJson, cts.Token), route => route);
        var pending = new List<Task<ProbeResult>>(tasks.Keys);
        string? winner = null;

        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(done);
            // Only completed, failed probes are recorded. ProbeAsync catches every exception, so
            // in practice each probe completes. Probes still pending when a winner breaks the loop
            // are never added.
            if (done.Status == TaskStatus.RanToCompletion && !done.Result.Ok)
                failures.Add(done.Result);
            if (done.Status == TaskStatus.RanToCompletion && done.Result.Ok)
            {
                winner = tasks[done];
                break;
            }
        }

        // The rest could still be sitting in a TCP connect attempt to a
        // black-holed route; there is nothing left to wait for.
        cts.Cancel();
        return winner;
    }

    private static List<List<string>> CandidateTiers(string host)
    {
        try
        {
            // If listing TCP listeners throws, only the primary tier is tried.
            return BuildCandidateTiers(CurrentFor(host), LocalProxyRoutes(IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()));
        }
        catch
        {
            return BuildCandidateTiers(CurrentFor(host), Array.Empty<string>());
        }
    }

    internal static List<List<string>> BuildCandidateTiers(
        string current,
        IEnumerable<string> local)
    {
        // Duplicates collapse. With current "direct" the primary tier is [direct, system], and
        // with current "system" it is [system, direct]. A saved proxy route comes first, giving
        // three entries.
        var primary = new[] { current, Direct, SystemProxy }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Local routes already in the primary tier, such as a saved proxy port, are not probed a
        // second time.
        var discovered = local.Except(primary, StringComparer.OrdinalIgnoreCase)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var tiers = new List<List<string>> { primary };
        if (discovered.Count > 0) tiers.Add(discovered);
        return tiers;
    }

    // TCP listeners bound to a known proxy port, as the route strings to offer:
    // each port is offered both as an HTTP and as a SOCKS5 proxy. A wildcard
    // bind is offered as loopback - same port, far more likely to connect.
    internal static string[] LocalProxyRoutes(IEnumerable<IPEndPoint> listeners) =>
        listeners
            .Where(e => KnownProxyPorts.Contains(e.Port) &&
                (IPAddress.IsLoopback(e.Address) || e.Address.Equals(IPAddress.Any) ||
                 e.Address.Equals(IPAddress.IPv6Any)))
            .Select(e => new IPEndPoint(
                e.Address.Equals(IPAddress.Any) ? IPAddress.Loopback
                : e.Address.Equals(IPAddress.IPv6Any) ? IPAddress.IPv6Loopback : e.Address,
                e.Port))
            .SelectMany(e => new[] { $"http://{e}", $"socks5://{e}" })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(r => r, StringComparer.Ordinal)
            .ToArray();

    private static List<string> Candidates(string host) =>
        CandidateTiers(host).SelectMany(tier => tier).ToList();

    // Why a whole race produced no winner, one line for the log: which routes
    // failed and why, so a failing network says so itself.
    internal static string FailureSummary(IReadOnlyList<ProbeResult> failures) =>
        string.Join("; ", failures.Take(12)
            .Select(f => $"{Describe(f.Route)}={f.Note}({f.Ms}ms)")) +
        (failures.Count > 12 ? $"; +{failures.Count - 12} routes" : "");

    internal static string FailureCategory(Exception error)
    {
        // This is checked first because an HttpClient timeout or a token cancellation surfaces as
        // OperationCanceledException, possibly with an inner exception that would otherwise be
        // reported.
        if (error is OperationCanceledException) return "timeout";
        // The first SocketException or AuthenticationException found in the inner chain decides
        // the category, whichever comes first.
        for (var cursor = error; cursor != null; cursor = cursor.InnerException)
        {
            if (cursor is System.Net.Sockets.SocketException socket)
                return "socket-" + socket.SocketErrorCode;
            if (cursor is System.Security.Authentication.AuthenticationException)
                return "tls";
        }
        return error is HttpRequestException ? "http-transport" : "transport-error";
    }


    // /diagnose: report every candidate, alive or not, rather than only a winner.
    public static async Task<IReadOnlyList<ProbeResult>> DiagnoseAsync(Uri endpoint, string probeJson)
    {
        var candidates = Candidates(NormalizeKey(endpoint.Host));
        // No shared cancellation here: every candidate runs to its own 6-second deadline. Results
        // come back in candidate order, not finish order.
        return await Task.WhenAll(candidates.Select(r => ProbeAsync(r, endpoint, probeJson, CancellationToken.None)))
            .ConfigureAwait(false);
    }

    private static async Task<ProbeResult> ProbeAsync(
        string route,
        Uri endpoint,
        string probeJson,
        CancellationToken ct)
    {
        // TickCount64 is monotonic, so the elapsed milliseconds cannot go negative if the wall
        // clock changes.
        var started = Environment.TickCount64;
        try
        {
            // A fresh content per candidate: a HttpContent must not be sent twice.
            using var content = new StringContent(probeJson, Encoding.UTF8, "application/json");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The per-probe deadline is linked to the race token. Either one cancels the send and
            // the body read.
            cts.CancelAfter(ProbeTimeout);
            using var response = await ClientFor(route).PostAsync(endpoint, content, cts.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body))
                return new ProbeResult(route, false, Environment.TickCount64 - started, "empty body");
            // The shape check is what keeps an email filter - or any captive
            // portal - from winning the race. Every response this server sends
            // is AgentReportResponse: {"ok":true,"queued":N} or
            // {"ok":false,"error":"..."}.
            using var document = JsonDocument.Parse(body);
            // Only the presence of "ok" or "error" is tested, not their values, so {"ok":false}
            // counts as reaching the server, whatever the HTTP status.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                (document.RootElement.TryGetProperty("ok", out _) ||
                 document.RootElement.TryGetProperty("error", out _)))
            {
                LogService.Info($"Route: '{Describe(route)}' reached {endpoint.Host} (HTTP {(int)response.StatusCode})");
                return new ProbeResult(
                    route,
                    true,
                    Environment.TickCount64 - started,
                    $"HTTP {(int)response.StatusCode}, our JSON");
            }

            return new ProbeResult(
                route,
                false,
                Environment.TickCount64 - started,
                $"HTTP {(int)response.StatusCode}, JSON but not ours");
        }
        catch (JsonException) { return new ProbeResult(route, false, Environment.TickCount64 - started, "answered, but not our JSON (filter/portal page?)"); }
        catch (OperationCanceledException) { return new ProbeResult(route, false, Environment.TickCount64 - started, ct.IsCancellationRequested ? "cancelled (another route won)" : "timed out"); }
        catch (Exception exception)
        {
            // Send failures are categorical rather than raw. Hostnames,
            // credentials and machine paths contained in exception text stay
            // out of the ordinary operator log.
            return new ProbeResult(route, false, Environment.TickCount64 - started, FailureCategory(exception));
        }
    }

    /// <summary>
    /// With no host, every host's cooldown is lifted. Routes and Exhausted flags survive either
    /// way.
    /// </summary>
    public static void ResetClients(string? host = null)
    {
        try { SystemResolver.Value.Replace(WebRequest.GetSystemWebProxy()); } catch { }
        // Pooled handlers can continue with an old transport after the
        // Windows/PAC route changes. Dispose the process-wide clients on a
        // reform attempt so the next request creates fresh handlers.
        foreach (var pool in new[] { Clients, DownloadClients })
            foreach (var route in pool.Keys.ToList())
                if (pool.TryRemove(route, out var client))
                    client.Dispose();
        if (string.IsNullOrEmpty(host))
            LastSearchUtc.Clear();
        else
            LastSearchUtc.TryRemove(NormalizeKey(host), out _);
    }

    private static SocketsHttpHandler BuildHandler(string route)
    {
        // A two-minute connection lifetime makes pooled connections reconnect, so they pick up
        // proxy changes even without ResetClients.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            AllowAutoRedirect = !ReleaseIdentity.Current.IsRegional,
        };
        if (string.Equals(route, Direct, StringComparison.OrdinalIgnoreCase))
        {
            handler.UseProxy = false;
            // Both properties are set so no default or environment proxy can apply to the direct
            // route.
            handler.Proxy = null;
        }
        else if (string.Equals(route, SystemProxy, StringComparison.OrdinalIgnoreCase))
        {
            // The resolver evaluates the actual API host, so Windows PAC rules and
            // proxy bypass lists apply exactly as browsers and system HTTP clients expect.
            handler.UseProxy = true;
            handler.Proxy = SystemResolver.Value;
        }
        else
        {
            handler.UseProxy = true;
            handler.Proxy = new WebProxy(route);
        }
        return handler;
    }

    private static HttpClient BuildClient(string route)
    {
        var client = new HttpClient(BuildHandler(route))
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        client.DefaultRequestHeaders.Add("User-Agent", "PhoenixGuardian/" + AppInfo.Version);
        return client;
    }

    private static HttpClient BuildDownloadClient(string route)
    {
        // Compressed ciphertext is not compressed data: uncertain authenticated
        // bytes are never handed to Brotli or any other decoder.
        var handler = BuildHandler(route);
        handler.AutomaticDecompression = DecompressionMethods.None;
        var client = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        client.DefaultRequestHeaders.Add("User-Agent", "PhoenixGuardian/" + AppInfo.Version);
        // Asking for identity encoding keeps the server from sending compressed bodies that this
        // handler would no longer decode.
        client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
        return client;
    }

    private static string RouteFile =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            InstallationIdentity.Current.FolderName,
            "route.txt");

    private static IEnumerable<KeyValuePair<string, string>> LoadSaved()
    {
        var routes = new List<KeyValuePair<string, string>>();
        try
        {
            if (!File.Exists(RouteFile)) return routes;
            foreach (var line in File.ReadAllLines(RouteFile))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                var separator = trimmed.IndexOf('=');
                // A line with no '=' counts as the older single-route format.
                if (separator < 0)
                {
                    // Legacy route.txt: one value, which was always the single
                    // agent API host's route - restore it under that host.
                    if (IsValidRoute(trimmed) &&
                        Uri.TryCreate(BuildConfig.DefaultAgentApiUrl, UriKind.Absolute, out var api))
                        routes.Add(new(NormalizeKey(api.Host), trimmed));
                    continue;
                }
                // The split is at the first '=', so the host part cannot contain '=' but the route
                // part may.
                var host = NormalizeKey(trimmed[..separator].Trim());
                var route = trimmed[(separator + 1)..].Trim();
                // Lines with an empty host or an invalid route are skipped, and a later line for
                // the same host replaces an earlier one.
                if (host.Length > 0 && IsValidRoute(route))
                    routes.Add(new(host, route));
            }
        }
        catch
        {
        }
        return routes;
    }

    private static void SaveAll()
    {
        // One writer at a time; each takes its snapshot under the gate, so the last write holds
        // every route set before it.
        lock (RouteFileGate)
        try
        {
            var folder = Path.GetDirectoryName(RouteFile);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Ordinal order: the reader is order-agnostic, so deterministic
            // bytes make route.txt diff- and inspection-stable for everyone.
            var lines = Routes.Select(kv => kv.Key + "=" + kv.Value)
                .OrderBy(static s => s, StringComparer.Ordinal);
            // WriteAllLines replaces the file, so hosts removed from Routes disappear from disk
            // too.
            File.WriteAllLines(RouteFile, lines);
        }
        catch (Exception ex)
        {
            LogService.WarnException("Route: could not save the chosen route", ex);
        }
    }

    // Only these three route forms are ever put into effect. A hand-edited or
    // corrupted route.txt that decodes to anything else - a syntax-corrupted
    // remote-host URI, a non-proxy URI, a LAN address - must not become a proxy route.
    private static bool IsValidRoute(string route)
    {
        if (string.IsNullOrWhiteSpace(route)) return false;
        if (string.Equals(route, Direct, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(route, SystemProxy, StringComparison.OrdinalIgnoreCase)) return true;
        if (!Uri.TryCreate(route, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme is not ("http" or "socks5" or "socks4" or "socks4a")) return false;
        // Only IP literals that are loopback pass. A name such as "localhost" fails TryParse and
        // is rejected.
        return IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip);
    }
}

// A WinHTTP/PAC proxy object can be replaced after a VPN, adapter or browser
// proxy change while many HttpClient handlers are alive. The handlers hold
// this wrapper, so swapping the inner proxy here updates all of them in
// exactly one place.
internal sealed class RefreshableSystemProxy : IWebProxy
{
    private IWebProxy _current;
    internal RefreshableSystemProxy(IWebProxy initial) => _current = initial;
    /// <summary>
    /// The swap is atomic, so handlers reading concurrently see either the old proxy or the new
    /// one, never a torn reference.
    /// </summary>
    internal void Replace(IWebProxy next) => Interlocked.Exchange(ref _current, next);

    public Uri? GetProxy(Uri destination) => Volatile.Read(ref _current).GetProxy(destination);
    public bool IsBypassed(Uri host) => Volatile.Read(ref _current).IsBypassed(host);
    /// <summary>
    /// Credentials are set on the current inner proxy only. A later Replace does not carry them
    /// over.
    /// </summary>
    public ICredentials? Credentials { get => Volatile.Read(ref _current).Credentials; set => Volatile.Read(ref _current).Credentials = value; }
}
