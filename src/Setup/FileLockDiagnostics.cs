/*
 * Names the processes holding the release files under an install root by asking the Windows
 * Restart Manager, for diagnostics only. Describe registers the target files that exist in one
 * session. It then calls RmGetList twice: first with no buffer to learn the row count, then with
 * an array of that size. Every outcome, including an exception, comes back as a short text, and
 * the finally block ends the session only if it was opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PhoenixGuardian.Setup;

/// <summary>Diagnostic-only query of release-file owners through Restart Manager.</summary>
internal static class FileLockDiagnostics
{
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint handle, uint flags, StringBuilder key);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint handle, uint count, string[] files,
        uint appCount, IntPtr apps, uint serviceCount, string[]? services);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint handle, out uint needed, ref uint count,
        [In, Out] ProcessInfo[]? rows, ref uint reasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint handle);

    /// <summary>
    /// The sequential Unicode layout with fixed-length inline strings lets the array marshal as the
    /// native rows that RmGetList fills, so field order and sizes must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string App;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Service;
        public uint Type;
        public uint Status;
        public uint Session;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    private struct UniqueProcess
    {
        public int Pid;
        public System.Runtime.InteropServices.ComTypes.FILETIME Start;
    }

    internal static string Describe(string root)
    {
        uint handle = 0;
        // The started flag keeps RmEndSession from running on a handle that was never opened.
        var started = false;
        try
        {
            // Only files that exist are registered; if only the exe and dll are present, two paths
            // are sent.
            var files = new[] { "PhoenixGuardian.exe", "PhoenixGuardian.dll", "tools\\PresentMon.exe", "NetworkHelper\\PhoenixGuardian.NetworkHelper.exe" }.Select(p => Path.Combine(root, p)).Where(File.Exists).ToArray();
            if (files.Length == 0) return "lock owners unavailable (no target files)";
            int result = RmStartSession(out handle, 0, new StringBuilder(33));
            if (result != 0) return "lock query rc=" + result;
            started = true;
            result = RmRegisterResources(handle, (uint)files.Length, files, 0, IntPtr.Zero, 0, null);
            if (result != 0) return "lock registration rc=" + result;
            uint needed;
            uint count = 0;
            uint reasons = 0;
            result = RmGetList(handle, out needed, ref count, null, ref reasons);
            if (result == 0) return "no lock owner reported (directory/external handles may still block rename)";
            // Any sizing result other than 234, or more than 64 needed rows, is reported with its
            // code and count instead of allocating an array.
            if (result != 234 || needed > 64) return "lock query rc=" + result + " count=" + needed;
            var rows = new ProcessInfo[needed];
            // The count tells the second call how many rows the array holds; a nonzero result from
            // that call is reported as a changed query.
            count = needed;
            result = RmGetList(handle, out needed, ref count, rows, ref reasons);
            if (result != 0) return "lock query changed rc=" + result;
            // At most eight owners are named, taken from the count that the second call returned.
            return "lock owners: " + string.Join(", ", rows.Take((int)count).Take(8).Select(p =>
            {
                // An exited or inaccessible process falls back to its bare pid.
                try { using var owner = Process.GetProcessById(p.Process.Pid); return owner.ProcessName + "#" + p.Process.Pid; }
                catch { return "pid#" + p.Process.Pid; }
            }));
        }
        catch (Exception ex)
        {
            return "lock query unavailable: " + ex.GetType().Name;
        }
        finally
        {
            if (started) RmEndSession(handle);
        }
    }
}
