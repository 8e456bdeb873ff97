using System.Diagnostics;
using PhoenixGuardian.App.Services;
using PhoenixGuardian.UpdateSafety;

namespace PhoenixGuardian.Setup;

/// <summary>
/// Keeps the running Setup image out of the folders it is about to replace: a Setup started from
/// inside an install target copies itself to a fresh folder and runs the copy instead.
/// </summary>
internal static class SetupRelaunch
{
    internal sealed record WorkspaceVolume(string Root, bool Ready, DriveType Type, string Format, long FreeBytes);

    /// <summary>The machine's drives; a drive that cannot be read is listed as not ready.</summary>
    internal static IEnumerable<WorkspaceVolume> Volumes()
    {
        var volumes = new List<WorkspaceVolume>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try { volumes.Add(new(drive.Name, drive.IsReady, drive.DriveType, drive.DriveFormat, drive.AvailableFreeSpace)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { volumes.Add(new(drive.Name, false, drive.DriveType, "", 0)); }
        }
        return volumes;
    }

    internal static bool IsWithin(string root, string path) => UpdateFileSafety.IsWithin(root, path);

    internal static bool Needed(string? current, IEnumerable<string?> targets) =>
        current is not null && targets.Any(target => !string.IsNullOrWhiteSpace(target) && IsWithin(target!, current));

    /// <summary>The files that make up the Setup at <paramref name="current"/>: the executable, its .config and the assemblies beside it.</summary>
    internal static IEnumerable<string> SetupFiles(string current) =>
        Directory.EnumerateFiles(Path.GetDirectoryName(current)!).Where(f => f == current ||
            Path.GetExtension(f).Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(f).Equals(Path.GetFileName(current) + ".config", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Copies the running Setup (its executable and the assemblies beside it) to a new folder
    /// outside <paramref name="targets"/> and starts the copy with the same arguments. The copy
    /// reports telemetry under this run's attempt and client-day ids.
    /// </summary>
    internal static void Start(string current, string[] args, IEnumerable<string?> targets, string? attemptId, string? clientDayId)
    {
        var folder = Path.Combine(Path.GetTempPath(), "PhoenixGuardianSetup-" + Guid.NewGuid().ToString("N"));
        if (Needed(folder, targets))
            throw new InvalidOperationException("The relaunch folder lies inside an install target.");
        Directory.CreateDirectory(folder);
        foreach (var file in SetupFiles(current))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var copy = new ProcessStartInfo(Path.Combine(folder, Path.GetFileName(current))) { UseShellExecute = false, WorkingDirectory = folder };
        foreach (var arg in args) copy.ArgumentList.Add(arg);
        copy.Environment["PG_SETUP_ATTEMPT_ID"] = attemptId ?? new SetupTelemetry(true).AttemptId;
        copy.Environment["PG_SETUP_CLIENT_DAY_ID"] = clientDayId ?? SetupTelemetry.CurrentClientDayId;
        using var started = MonoCompat.StartProcess(copy) ?? throw new InvalidOperationException("The relaunched Setup did not start.");
        LogService.Info("Setup: relaunched from " + folder + " (pid " + started.Id + ")");
    }
}
