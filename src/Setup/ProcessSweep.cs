using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PhoenixGuardian.Setup;

/// <summary>
/// Stops running copies of the app before their files are replaced: by image name (with a grace period for the
/// parent that launched this installer) or by image location under given directories.
/// </summary>
internal static class ProcessSweep
{
    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION is enough for QueryFullProcessImageName and can be opened
    /// on more processes than full query access.
    /// </summary>
    private const int ProcessQueryLimitedInformation = 0x00001000;

    /// <summary>
    /// Gives the app that launched this installer a bounded chance to exit on its own. Anything we cannot identify as
    /// our parent — no parent, a recycled PID, a different image — proceeds immediately: this is a grace period,
    /// never a prompt.
    /// </summary>
    internal static void WaitForParentApp(string exeName, int graceMs, Action<string>? log = null)
    {
        try
        {
            var pid = ParentPid(Environment.ProcessId);
            if (pid <= 0) return;
            using var parent = Process.GetProcessById(pid);
            // Comparison is by process name only. An unrelated parent with the same image name
            // still gets the wait.
            if (!parent.ProcessName.Equals(Path.GetFileNameWithoutExtension(exeName), StringComparison.OrdinalIgnoreCase)) return;
            var exited = parent.WaitForExit(graceMs);
            log?.Invoke($"Setup: launching app grace before relaunch; exited={exited}");
        }
        catch (Exception ex) { log?.Invoke($"Setup: launching app grace unavailable ({ex.GetType().Name})"); }
    }

    public static void CloseApp(string exeName, int graceMs, Action<string>? log = null)
    {
        var name = Path.GetFileNameWithoutExtension(exeName);
        // The parent PID is read once before enumeration. If it is 0, no process receives the
        // grace period.
        var parent = ParentPid(Environment.ProcessId);
        Process[] processes;
        // Name matching ignores location, so copies running from any folder are closed.
        try { processes = Process.GetProcessesByName(name); }
        catch (Exception ex) { log?.Invoke($"Setup: process list failed ({ex.GetType().Name})"); return; }
        foreach (var p in processes)
        using (p)
        try
        {
            // Never this process and never one that has already exited — an exited Process can throw where a
            // running one would not, and its PID may already belong to something else.
            if (p.Id == Environment.ProcessId || p.HasExited) continue;
            // With graceMs of 0 or less, the parent is killed at once like any other match.
            if (p.Id == parent && graceMs > 0)
            {
                // Our parent is the copy the user launched to get here. Give it a window to exit on its own first.
                var sw = Stopwatch.StartNew();
                var exited = p.WaitForExit(graceMs);
                log?.Invoke($"Setup: app (pid {p.Id}) is our parent — " +
                    (exited ? $"exited on its own after {sw.ElapsedMilliseconds}ms" : $"still alive after {graceMs}ms, killing it"));
                if (exited) continue;
            }
            KillOne(p, log);
        }
        catch (Exception ex) { log?.Invoke($"Setup: close '{name}' failed ({ex.GetType().Name}: {ex.Message})"); }
    }

    /// <summary>
    /// Kills every process whose image lives under <paramref name="dirs"/>, skipping this process. Returns the number
    /// killed.
    /// </summary>
    public static int KillUnder(IEnumerable<string> dirs, Action<string>? log = null)
    {
        // A trailing separator is appended so that C:\App does not match C:\AppData as a prefix.
        var roots = dirs.Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => Path.GetFullPath(d).TrimEnd('\\', '/') + Path.DirectorySeparatorChar)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (roots.Count == 0) return 0;

        var killed = 0;
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception ex) { log?.Invoke($"Setup: process list failed ({ex.GetType().Name})"); return 0; }
        foreach (var p in processes)
        using (p)
        {
            // PIDs 0 to 4 are skipped because they are the idle and system processes.
            if (p.Id == Environment.ProcessId || p.Id <= 4) continue;
            var path = ImagePath(p.Id);
            // A process whose image cannot be read is left running rather than guessed at.
            if (path is null || !roots.Any(r => path.StartsWith(r, StringComparison.OrdinalIgnoreCase))) continue;
            // Only processes that have actually exited are counted, so a kill that times out does
            // not raise the total.
            if (KillOne(p, log)) killed++;
        }
        return killed;
    }

    /// <returns>True once the process is actually gone, not merely signalled.</returns>
    private static bool KillOne(Process p, Action<string>? log)
    {
        var name = "?";
        try { name = p.ProcessName; } catch { }
        try
        {
            p.Kill();
            // Kill() only signals; the file sweep must not start while the image is still mapped.
            var gone = p.WaitForExit(4000);
            log?.Invoke($"Setup: killed {name} (pid {p.Id})" + (gone ? "" : " — still exiting after 4s"));
            return gone;
        }
        catch (Exception ex) { log?.Invoke($"Setup: kill {name} (pid {p.Id}) failed ({ex.GetType().Name}: {ex.Message})"); return false; }
    }

    /// <summary>Full image path of <paramref name="pid"/>, or null if it cannot be read (protected or already gone).</summary>
    public static string? ImagePath(int pid)
    {
        var h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // A 1024-character buffer. On success the API rewrites size to the length written, so
            // only that many characters are taken.
            var sb = new System.Text.StringBuilder(1024);
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally {
            CloseHandle(h);
        }
    }

    /// <summary>
    /// Parent PID of <paramref name="pid"/>, or 0. PIDs are reused, so a parent is only accepted when it started NO
    /// LATER than <paramref name="pid"/>, which a recycled PID cannot.
    /// </summary>
    public static int ParentPid(int pid)
    {
        try
        {
            using var me = Process.GetProcessById(pid);
            var info = new ProcessBasicInformation();
            // Information class 0 is ProcessBasicInformation. Any nonzero NTSTATUS is treated as
            // having no parent.
            if (NtQueryInformationProcess(me.Handle, 0, ref info, Marshal.SizeOf(info), out _) != 0) return 0;
            var parent = (int)info.InheritedFromUniqueProcessId;
            if (parent <= 0) return 0;
            try
            {
                using var p = Process.GetProcessById(parent);
                // A PID reused after the real parent exited belongs to a later process, so a start
                // time after our own rejects it.
                if (p.StartTime > me.StartTime) return 0;
            }
            catch { return 0; } // parent gone, or its start time is unreadable
            return parent;
        }
        catch { return 0; }
    }

    // --- p/invoke -----------------------------------------------------------------------------------

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr handle, int infoClass, ref ProcessBasicInformation info, int size, out int returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, System.Text.StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// The field order and pointer-sized fields must match the native layout, or
    /// InheritedFromUniqueProcessId is read from the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }
}
