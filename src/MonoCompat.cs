// The build compiles against Mono's implementation assemblies (see the README): these are the
// members that the code calls and that Mono's class library lacks, with the meaning they have on
// .NET. Nothing else belongs here.
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

/// <summary>Thrown by .NET's HTTP stack for a broken response body; the Framework stack never throws it.</summary>
internal sealed class HttpIOException(string message) : IOException(message);

internal static class MonoCompat
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    /// <summary>
    /// Mono keeps ProcessStartInfo.ArgumentList but starts a process from Arguments alone: this
    /// moves the list into Arguments, each item quoted as Windows splits a command line, and starts it.
    /// </summary>
    internal static Process? StartProcess(ProcessStartInfo info)
    {
        if (info.ArgumentList.Count > 0)
        {
            info.Arguments = string.Join(" ", info.ArgumentList.Select(Quote));
            info.ArgumentList.Clear();
        }
        return Process.Start(info);
    }

    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        var quoted = new System.Text.StringBuilder("\"");
        for (var i = 0; i < argument.Length; i++)
        {
            var slashes = 0;
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            // Backslashes are literal except before a quote, where they are doubled.
            if (i == argument.Length) { quoted.Append('\\', slashes * 2); break; }
            if (argument[i] == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
            else quoted.Append('\\', slashes).Append(argument[i]);
        }
        return quoted.Append('"').ToString();
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        /// <summary>The running program's image: under Mono the process is the runtime, so the entry assembly is asked.</summary>
        public static string? ProcessPath =>
            Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry ? entry : Process.GetCurrentProcess().MainModule?.FileName;

        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    extension(Path)
    {
        public static string TrimEndingDirectorySeparator(string path) =>
            path.Length > 1 && (path[^1] == Path.DirectorySeparatorChar || path[^1] == Path.AltDirectorySeparatorChar) &&
            path != Path.GetPathRoot(path) ? path[..^1] : path;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
        public static byte[] HashData(Stream data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
    }

    extension(char)
    {
        public static bool IsAsciiLetter(char c) => (uint)((c | 0x20) - 'a') <= 'z' - 'a';
        public static bool IsAsciiLetterLower(char c) => c is >= 'a' and <= 'z';
        public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
    }

    extension(MailAddress)
    {
        public static bool TryCreate(string address, out MailAddress? result)
        {
            try { result = new MailAddress(address); return true; }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { result = null; return false; }
        }
    }

    extension(HttpContent content)
    {
        public Task<string> ReadAsStringAsync(CancellationToken cancellation) { cancellation.ThrowIfCancellationRequested(); return content.ReadAsStringAsync(); }
        public Task<Stream> ReadAsStreamAsync(CancellationToken cancellation) { cancellation.ThrowIfCancellationRequested(); return content.ReadAsStreamAsync(); }
    }

    extension(HttpRequestException error)
    {
        /// <summary>The Framework's exception carries no status code.</summary>
        public HttpStatusCode? StatusCode => null;
    }

    extension(Stream stream)
    {
        public void ReadExactly(Span<byte> buffer)
        {
            var chunk = new byte[buffer.Length];
            for (int total = 0, read; total < chunk.Length; total += read)
                if ((read = stream.Read(chunk, total, chunk.Length - total)) == 0) throw new EndOfStreamException();
            chunk.CopyTo(buffer);
        }
    }

    extension<T>(IEnumerable<T> source)
    {
        public IEnumerable<T> DistinctBy<TKey>(Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            return source.Where(item => seen.Add(key(item)));
        }

        public IEnumerable<(T First, TSecond Second)> Zip<TSecond>(IEnumerable<TSecond> second) =>
            source.Zip(second, (first, other) => (first, other));
    }

    extension(Application)
    {
        /// <summary>Windows 10 1703 and later: DPI_AWARENESS_CONTEXT values -1 to -5 follow HighDpiMode's order.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try { return SetProcessDpiAwarenessContext(new IntPtr(-1 - (int)mode)); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The Framework's dialog always titles itself; the description stays in the dialog body.</summary>
        public bool UseDescriptionForTitle { set { } }
    }
}
