using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PhoenixGuardian.App.Services;

public static class LogService
{
    private const long MaxBytes = 524_288;
    private const int MaxStackFrames = 12;
    private static readonly object Gate = new();
    // Log lines are rendered in Iran local time. Durations (SinceStartMs) run
    // on the monotonic Stopwatch below. Rendering uses the system time-zone
    // database when it has an Iran entry; otherwise the fixed Iran Standard
    // Time offset (UTC+3:30) is used.
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallationIdentity.Current.FolderName, "logs");
    public static string LogFilePath { get; } = Path.Combine(LogDirectory, "guardian.log");
    public static string OldLogFilePath { get; } = Path.Combine(LogDirectory, "guardian.old.log");
    public static string SelftestLogFilePath { get; } = Path.Combine(LogDirectory, "guardian-selftest.log");
    /// <summary>When set, log lines are written to the selftest log file
    /// instead of the main log file.</summary>
    public static bool DivertToSelftestFile { get; set; }
    // Rendered only; private static — never key any comparison off this.
    private static readonly TimeSpan IranFallbackOffset = new(3, 30, 0);
    private static readonly Stopwatch _since = Stopwatch.StartNew();

    private static DateTime IranNow() => DateTime.UtcNow + IranOffset();

    private static TimeSpan IranOffset()
    {
        try
        {
            var tz = _iranTz ??= FindIranTz();
            if (tz is not null) return tz.GetUtcOffset(DateTime.UtcNow);
        }
        catch { /* TZDB missing → fallback literal below */ }
        return IranFallbackOffset;
    }

    private static TimeZoneInfo? FindIranTz()
    {
        foreach (var id in new[] { "Iran Standard Time", "Asia/Tehran" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { /* try the other alias */ }
        }
        return null;
    }

    private static string IranOffsetLabel
    {
        get
        {
            var o = IranOffset();
            return $"{(o < TimeSpan.Zero ? "-" : "+")}{o:hh\\:mm}";
        }
    }

    private static TimeZoneInfo? _iranTz;

    /// <summary>Renders a UTC instant in Iran local time, for surfaces that
    /// format their own timestamps. Never feed the result back into any
    /// comparison.</summary>
    public static string ToLogStamp(DateTime utc) =>
        (utc + IranOffset()).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Milliseconds since this process started, on the monotonic
    /// Stopwatch. The single duration source for verdict cooldowns, UI elapsed
    /// badges, and sinceMs diagnostics — immune to NTP steps and timezone DST.</summary>
    public static long SinceStartMs() => _since.ElapsedMilliseconds;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    /// <summary>Stack-dedupe cooldown per exception signature.</summary>
    private static readonly Dictionary<string, DateTime> StackSeen = new();
    private static readonly TimeSpan StackCooldown = TimeSpan.FromMinutes(10);
    // Exceptions inside these already-classified failure paths must stay
    // one-row Severity entries. Excluded by marker list, never wholesale:
    // exception logging stays default-on everywhere else.
    private static readonly string[] ClassifiedFailureMarkers =
    {
        " failed [Dns]",
        " failed [Timeout]",
        " failed [Network]",
        " failed [TlsBlocked]",
        " failed [Proxy]"
    };

    private static bool IsClassifiedFailure(string context)
    {
        foreach (var m in ClassifiedFailureMarkers)
            if (context.Contains(m, StringComparison.Ordinal)) return true;
        return false;
    }

    public static void Error(string context, Exception ex) => WriteException("ERROR", context, ex);
    public static void WarnException(string context, Exception ex) => WriteException("WARN", context, ex);

    private static void WriteException(string level, string context, Exception ex)
    {
        try
        {
            Write(level, $"{context}: {DescribeChain(ex)}");
            // Classified failures still get their one-line summary above, but never a stack or an
            // omitted-stack notice.
            if (IsClassifiedFailure(context)) return;
            var sig = SignatureOf(ex);
            bool emit;
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                // Gate already guards the log files, so the dedupe map shares that lock instead of
                // taking a second one.
                emit = !StackSeen.TryGetValue(sig, out var seen) || now - seen > StackCooldown;
                // Over 64 signatures, expired entries are pruned; if all 64 or more are still
                // fresh, the whole map is cleared and each signature gets one more full stack.
                if (emit) { StackSeen[sig] = now; if (StackSeen.Count > 64) PruneStackSeen(now); }
            }
            // The omitted and frame lines pass notifyHook false, so one exception raises the
            // warning hook once and not once per frame.
            if (!emit) { Write(level, "err| (stack omitted — same signature logged within the last 10m)", notifyHook: false); return; }
            foreach (var frame in StackLines(ex))
                Write(level, "err| " + frame, notifyHook: false);
        }
        catch { }
    }

    // Outermost type:message first, then up to three inner exceptions, so a
    // wrapper whose own Message is generic never hides the real cause.
    private static string DescribeChain(Exception ex)
    {
        var sb = new StringBuilder();
        var cur = ex;
        // Depth stops at 4, so the outer exception plus at most three inner ones are written; a
        // longer chain ends with the ellipsis marker.
        for (var depth = 0; cur is not null && depth < 4; cur = cur.InnerException, depth++)
        {
            if (depth > 0) sb.Append(" ← inner: ");
            sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message);
            if (cur is AggregateException ae && ae.InnerExceptions.Count > 1)
                sb.Append(" (+").Append(ae.InnerExceptions.Count - 1).Append(" more)");
        }
        if (cur is not null) sb.Append(" ← …");
        return sb.ToString();
    }

    /// <summary>Stable dedupe key: innermost (type, throw site).</summary>
    private static string SignatureOf(Exception ex)
    {
        var inner = ex;
        while (inner.InnerException is not null) inner = inner.InnerException;
        // The innermost exception's TargetSite can be null when it was never thrown, so the outer
        // throw site is tried before falling back to "?".
        return inner.GetType().FullName + "|" + (inner.TargetSite?.Name ?? ex.TargetSite?.Name ?? "?");
    }

    private static void PruneStackSeen(DateTime now)
    {
        foreach (var k in StackSeen.Where(kv => now - kv.Value > StackCooldown).Select(kv => kv.Key).ToList())
            StackSeen.Remove(k);
        if (StackSeen.Count > 64) StackSeen.Clear();
    }

    /// <summary>Stack frames for each level, outermost-first, with no language
    /// filter — Persian stays text. A hard line cap across the whole chain so a
    /// deep winform event chain can't flood the live-log tail.</summary>
    private static IEnumerable<string> StackLines(Exception ex)
    {
        int emitted = 0;
        var cur = ex;
        var depth = 0;
        while (cur is not null && depth < 4)
        {
            if (depth > 0) yield return $"-- inner {depth}: {cur.GetType().Name} --";
            var trace = cur.StackTrace;
            if (!string.IsNullOrWhiteSpace(trace))
            {
                foreach (var raw in trace.Split('\n'))
                {
                    // The 12-frame cap is shared by every level of the chain, so a deep outer
                    // trace can leave no frames for the inner exceptions.
                    if (emitted >= MaxStackFrames) { yield return "… (stack truncated)"; yield break; }
                    var line = raw.TrimEnd('\r').Trim();
                    if (line.Length == 0) continue;
                    emitted++;
                    yield return line;
                }
            }
            else if (depth == 0)
            {
                // Thrown-by-marker / rethrown-cross-domain exceptions carry no
                // frames — say so explicitly instead of silently logging
                // nothing, so an absent trace is never mistaken for a lost one.
                yield return "(no stack trace — exception was never thrown, or was rethrown across a boundary)";
            }
            cur = cur.InnerException;
            depth++;
        }
    }

    /// <summary>True for a stack/continuation line (short label + '|' before
    /// any ':'), which must never be mistaken for a record start.</summary>
    public static bool IsContinuationRecord(string message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        var pipe = message.IndexOf("| ", StringComparison.Ordinal);
        // A pipe at index 0 or no "| " at all means no label, so the message counts as a record
        // start.
        if (pipe <= 0) return false;
        for (int i = 0; i < pipe; i++)
            if (message[i] == ' ' || message[i] == ':') return false;
        return true;
    }

    /// <summary>
    /// A titled block — one header row (real timestamp + level) and body lines
    /// prefixed with a short tag, e.g.
    /// <c>ERROR | Windows health · منتظر سرویس  →  gpupdate.exe failed, plus two more</c>.
    /// Blank lines are skipped and the body is capped at <paramref name="maxLines"/>.
    /// </summary>
    public static void Block(string level, string header, IEnumerable<string> body, string prefix, int maxLines = 20)
    {
        Write(level, header);
        var n = 0;
        foreach (var chunk in body)
        {
            if (chunk is null) continue;
            foreach (var line in chunk.Replace("\r", string.Empty).Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The check happens before the increment, so exactly maxLines body lines are
                // written before the truncation row.
                if (n++ >= maxLines) { Write(level, $"{prefix}| … ({maxLines}+ lines, truncated)", notifyHook: false); return; }
                Write(level, prefix + "| " + line.Trim(), notifyHook: false);
            }
        }
    }

    /// <summary>Fires for every WARN/ERROR line written this session, so the
    /// App can flag a pending ticket when a warning appears *after* submission
    /// (e.g. the verified-clean event arriving late) and switch to Retry.</summary>
    public static event Action<string, string>? WarnOrErrorLogged;

    /// <summary>
    /// ThreadStatic keeps the guard per thread, so a hook that logs a warning on its own thread
    /// cannot recurse, while other threads still notify.
    /// </summary>
    [ThreadStatic]
    private static bool _inHook;

    /// <summary>Test/worker seam: when set (by the cooperative-elevation
    /// worker), lines are handed here INSTEAD of being appended to the GUI log
    /// files, so the running GUI's log viewer never sees the worker's own
    /// lines directly. Null = normal behavior.</summary>
    internal static Action<string, string>? WorkerSink;

    private static void Write(string level, string message, bool notifyHook = true)
    {
        string clean;
        try
        {
            // Redaction runs before the worker sink as well, so worker lines are scrubbed just
            // like file lines.
            clean = Redact(message);
            var sink = WorkerSink;
            if (sink is not null) { sink(level, clean); return; }
            // The timestamp and offset label are computed outside the lock, so two racing writers
            // can append lines slightly out of time order.
            var line = $"{IranNow():yyyy-MM-dd HH:mm:ss}{IranOffsetLabel} [{level}] {clean}";
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                if (DivertToSelftestFile)
                {
                    TrimSelftestIfNeeded();
                    File.AppendAllText(SelftestLogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                else
                {
                    RotateIfNeeded();
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
        }
        catch { return; }

        // INFO lines never reach the hook; only WARN and ERROR do.
        if (notifyHook && level != "INFO" && !_inHook && WarnOrErrorLogged is not null)
        {
            try { _inHook = true; WarnOrErrorLogged(level, clean); }
            catch { /* the hook must never break logging */ }
            finally { _inHook = false; }
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            var fi = new FileInfo(LogFilePath);
            // The size check runs before the append, so the live file can exceed 524288 bytes by
            // one line before it is rotated.
            if (fi.Exists && fi.Length > MaxBytes)
            {
                // Only one old generation is kept; the previous old file is deleted before the
                // move.
                if (File.Exists(OldLogFilePath)) File.Delete(OldLogFilePath);
                File.Move(LogFilePath, OldLogFilePath);
            }
        }
        catch { }
    }

    // The selftest file has its own single-file bound: no old-file rotation,
    // it is simply deleted once it grows past the size limit.
    private static void TrimSelftestIfNeeded()
    {
        try
        {
            var fi = new FileInfo(SelftestLogFilePath);
            if (fi.Exists && fi.Length > MaxBytes) File.Delete(SelftestLogFilePath);
        }
        catch { }
    }

    // Diagnostic logs may end up on disk, surfaced in the App UI, attached to
    // a help-ticket archive, or copied to the clipboard, so anything that
    // LOOKS like a credential is scrubbed at write time rather than relying on
    // every subsystem to never log one. Two shapes are covered:
    //   - any run of 40 or more base64/token-like characters;
    //   - C:\Users\<name>\... and /Users/<name>/... log paths, so a diagnostic
    //     line can't embed the operator's username.
    private static string Redact(string message)
    {
        if (string.IsNullOrEmpty(message)) return string.Empty;
        // The token pattern also matches long plain runs such as 40-character hex hashes or long
        // identifiers, which are redacted too.
        var s = Regex.Replace(message, @"[A-Za-z0-9+/=_\-]{40,}", "[REDACTED]");
        // The user-name segment ends at the next slash, backslash or quote, so only the name after
        // Users is replaced.
        s = Regex.Replace(s, @"(?i)(\\Users\\)[^\\/""']+", "$1<user>");
        s = Regex.Replace(s, @"(?i)(/Users/)[^\\/""']+", "$1<user>");
        return s;
    }

    /// <summary>Returns the tail of the current log file (bounded), for the
    /// help-ticket payload. Empty string when no log exists.</summary>
    public static string GetRecentText(int maxBytes = 12 * 1024)
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(LogFilePath)) return string.Empty;
                var bytes = File.ReadAllBytes(LogFilePath);
                // GetRecentText reads only the main log, never the selftest file, even while lines
                // are being diverted there.
                if (bytes.Length <= maxBytes) return Encoding.UTF8.GetString(bytes);
                var slice = new byte[maxBytes];
                Array.Copy(bytes, bytes.Length - maxBytes, slice, 0, maxBytes);
                var text = Encoding.UTF8.GetString(slice);
                var nl = text.IndexOf('\n');
                // The byte slice can start mid-line or mid-character, so everything up to the
                // first newline is dropped; with no newline after index 0 the raw slice is
                // returned.
                return nl > 0 ? text[(nl + 1)..] : text;
            }
        }
        catch { return string.Empty; }
    }
}
