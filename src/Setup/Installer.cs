/*
 * Installs, upgrades in place and removes the product using a zip payload embedded in the running
 * executable. Install runs a fixed sequence. It checks the target and closes running copies, then
 * unpacks and verifies the payload and ensures the runtime, asset and WebView2 prerequisites. It
 * then extracts files, moving an upgraded folder aside and restoring it if extraction fails,
 * registers the uninstall entry and shortcuts, and finally configures and starts the helper
 * service through sc.exe. Uninstall finds the folder, deletes the service, shortcuts, entry and
 * files, schedules locked files for deletion at restart, and optionally removes user data. Callers
 * set _installDir and the option flags beforehand and read ServiceStartCode and DebloatWasActive
 * afterwards.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PhoenixGuardian.App;
using PhoenixGuardian.App.Services;
using PhoenixGuardian.UpdateSafety;

namespace PhoenixGuardian.Setup;

/// <summary>Installs, upgrades and removes Phoenix Guardian from the payload this Setup carries.</summary>
internal static class Installer
{
    /// <summary>One progress report: a status line, a download fraction and the overall fraction, each optional.</summary>
    internal sealed record InstallProgress(string Status, double? DownloadFraction = null, double? Overall = null, bool ShowDownloadProgress = false);

    /// <summary>The product this Setup installs: payload.zip, compressed as PayloadCompression.Unpack reads it.</summary>
    internal const string PayloadResource = "PhoenixGuardian.Setup.payload";
    private const string AppExe = "PhoenixGuardian.exe";
    /// <summary>
    /// Relative to the install folder; Install joins it to the target to get the binary the service
    /// is registered with.
    /// </summary>
    private const string HelperExe = @"NetworkHelper\PhoenixGuardian.NetworkHelper.exe";
    private const string UninstallExe = "uninstall.exe";
    /// <summary>
    /// Written with the identity's ownership marker at the end of extraction; RemoveFolder deletes
    /// it early so a half-removed folder no longer carries it.
    /// </summary>
    private const string EditionMarker = "guardian-edition.txt";
    /// <summary>
    /// Uses '/' because it is compared with zip entry paths in Extract, where it is skipped as a
    /// file and read as a list instead.
    /// </summary>
    private const string SharedList = "NetworkHelper/.shared";
    /// <summary>The value the app leaves under its user key while its Windows tweaks are applied.</summary>
    private const string DebloatValue = "DebloatActive";
    /// <summary>
    /// The MoveFileEx flag that, with a null replacement, marks a path for deletion at the next
    /// restart.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 4;
    /// <summary>
    /// Resolved once from the system directory; ScInfo and ServiceRegistration.Configure both start
    /// this exact path.
    /// </summary>
    private static readonly string ScExe = Path.Combine(Environment.SystemDirectory, "sc.exe");
    /// <summary>
    /// Read once; every registry key, service name, folder name and marker below comes from this
    /// identity.
    /// </summary>
    private static readonly InstallationIdentity Identity = InstallationIdentity.Current;
    /// <summary>
    /// Null until SetInstallDir runs; Install and LaunchAppDeElevated then fall back to DefaultDir.
    /// </summary>
    private static string? _installDir;
    private static string ServiceKey => @"SYSTEM\CurrentControlSet\Services\" + Identity.ServiceName;

    internal static string AppName => AppInfo.DisplayName;

    internal static string DefaultDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Identity.FolderName);

    /// <summary>
    /// A fixed figure for display before installing; Register records the measured size instead.
    /// </summary>
    internal static int EstimatedInstallMb => 300;

    internal static bool CreateDesktopShortcut { get; set; } = true;
    internal static bool KeepUserData { get; set; } = true;
    /// <summary>
    /// When set, Install registers the service without starting it, so ServiceStartCode stays 0.
    /// </summary>
    internal static bool DeferHelperStart { get; set; }

    /// <summary>The Win32 result of starting the helper service; 0 when it runs.</summary>
    internal static int ServiceStartCode { get; private set; }

    /// <summary>Set when an uninstall removed the record of the app's Windows tweaks, which a restart finishes undoing.</summary>
    internal static bool DebloatWasActive { get; private set; }

    internal static string DisplayVersion() => AppInfo.Version;

    internal static void SetInstallDir(string dir) => _installDir = dir;

    /// <summary>The version of the app installed in <paramref name="dir"/>, for display; empty when unknown.</summary>
    internal static string VersionAt(string? dir)
    {
        try
        {
            // A null folder and a missing executable both end in the empty string.
            var path = dir is null ? null : Path.Combine(dir, AppExe);
            if (path is null || !File.Exists(path)) return "";
            var version = FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";
            // Drops build metadata after '+', e.g. "2.3.1+abc" becomes "2.3.1".
            return version.Split('+')[0];
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// The verified folder of the installation this Setup would upgrade: the uninstall entry's
    /// InstallLocation, else the folder of the registered helper service, else the default folder.
    /// </summary>
    internal static string? PreviousInstallDir()
    {
        // Both values are read from HKLM; a missing key, a non-string value or an access error
        // gives null.
        var location = ReadMachineValue(Identity.UninstallRegistryKey, "InstallLocation");
        var image = ReadMachineValue(ServiceKey, "ImagePath");
        // The predicate accepts every candidate, so the choice rests on PreferredPath's order; the
        // result counts only if IsVerified accepts it with the marker, the pinned thumbprints and
        // the global-or-store flag.
        return PreviousInstallOwnership.PreferredPath(location, image, DefaultDir, _ => true) is { } dir &&
            PreviousInstallOwnership.IsVerified(dir, Identity.OwnershipMarker, Identity.IsGlobal || Identity.IsStore, AppInfo.UpdatePinnedCertThumbprints)
            ? dir : null;
    }

    /// <summary>
    /// Only the all-users desktop is checked, the same place Register writes.
    /// </summary>
    internal static bool DesktopShortcutExists() => File.Exists(ShortcutPath(Environment.SpecialFolder.CommonDesktopDirectory));

    /// <summary>Refuses a target that overlaps the previous installation or breaks the installation path rules.</summary>
    internal static void CheckPreviousInstallTarget(string? prior, string target)
    {
        // Overlap in either direction is refused, so moving the old folder aside can never move
        // the new target with it.
        if (prior is not null && PreviousInstallOwnership.Overlaps(prior, target))
            throw new InvalidOperationException(UiLang.IsEn
                ? "The new folder must not be inside the previous installation or contain it."
                : "پوشه جدید نباید داخل نصب قبلی باشه یا اون رو در بر بگیره.");
        // The other edition's identity is built here so that its registered folder also takes part
        // in the path check.
        var other = InstallationIdentity.Create(Identity.IsGlobal ? "iran" : "global");
        InstallationPathPolicy.Validate(target, ReadMachineValue(other.UninstallRegistryKey, "InstallLocation"));
    }

    /// <summary>What the done page says when the helper service did not start.</summary>
    internal static string ServiceDoneMessage(int code) => HelperServiceDiag.Classify(code) switch
    {
        HelperServiceDiag.StartFailure.Blocked =>
            "برنامه نصب شد، ولی آنتی\u200cویروس یا سیاست امنیتی ویندوز جلوی سرویس کنترل شبکه رو گرفت. گزارش رو ذخیره کن و برای پشتیبانی بفرست.",
        HelperServiceDiag.StartFailure.Disabled =>
            "برنامه نصب شد، ولی سرویس کنترل شبکه در ویندوز غیرفعاله. گزارش رو ذخیره کن و برای پشتیبانی بفرست.",
        HelperServiceDiag.StartFailure.CrashedOnStart =>
            "برنامه نصب شد، ولی سرویس کنترل شبکه بعد از شروع متوقف شد. ویندوز رو ری\u200cاستارت کن و برنامه رو باز کن.",
        _ => "برنامه نصب شد، ولی سرویس کنترل شبکه اجرا نشد. گزارش رو ذخیره کن و برای پشتیبانی بفرست.",
    };

    /// <summary>
    /// Installs or upgrades into the folder SetInstallDir chose: prepares the target and closes
    /// what runs from it, verifies the carried payload, ensures its prerequisites, copies the
    /// program, registers it and starts the helper service.
    /// </summary>
    internal static void Install(Action<string> log, Action<InstallProgress>? progress, bool requireVacantTarget, bool exactTarget)
    {
        var target = _installDir ?? DefaultDir;
        var previous = PreviousInstallDir();
        // True only when a verified previous installation is at the same path; this decides
        // between moving the old folder aside and requiring a new target.
        var upgradeInPlace = previous is not null && PreviousInstallOwnership.SamePath(previous, target);
        void Overall(double done) => progress?.Invoke(new("", null, done));
        // Reset so that a code from an earlier call is not reported after this one.
        ServiceStartCode = 0;
        LogService.Info($"Setup: install into {target} (previous={previous ?? "-"}, vacant={requireVacantTarget}, exact={exactTarget})");

        log("آماده‌سازی نصب و بستن نسخه‌ای که بازه…");
        InstallTargetValidation.Check(target);
        CheckPreviousInstallTarget(previous, target);
        // The returned object is held until Install returns and is disposed by the using
        // declaration.
        using var parents = InstallTargetValidation.PrepareParents(target);
        if (requireVacantTarget || !upgradeInPlace) InstallTargetValidation.CheckNewTarget(target);
        // The app gets 5000 ms to close; processes still running from the old or new folder are
        // then killed and the service stopped, so no file is locked during the copy.
        ProcessSweep.CloseApp(AppExe, 5000, LogService.Info);
        ProcessSweep.KillUnder(new[] { previous, target }!, LogService.Info);
        StopService();
        Overall(0.1);

        log("بررسی بسته برنامه…");
        // ReadPayload returns the stream at position 0, and VerifyPayload rewinds it again, so
        // ZipArchive reads it from the start.
        using var zip = ReadPayload();
        VerifyPayload(zip);
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
        log("بسته برنامه تایید شد ✓");
        Overall(0.2);

        var runtime = DesktopRuntimePayload.Read(archive);
        // The returned runtime root is needed after extraction, when Restore places the runtime
        // into the target.
        var dotnetRoot = runtime is null ? null : DesktopRuntimePrerequisite.Ensure(runtime, progress);
        var assetMap = InstallAssetPayload.Read(archive);
        // Assets are prepared before the old folder moves; Prepare takes a non-null callback,
        // hence the empty fallback.
        using var assets = assetMap is null ? null : InstallAssetPrerequisite.Prepare(assetMap, new[] { previous, target }!, progress ?? (_ => { }));
        // A WebView2 failure only logs a warning and does not stop the install.
        EnsureWebView2(log, progress);
        Overall(0.5);

        log("کپی فایل‌های برنامه…");
        string? backup = null;
        if (upgradeInPlace)
        {
            // The whole folder moves aside, with a 500 ms pause between attempts; on failure the
            // lock diagnostics are logged and the error rethrown before any file is written.
            try { backup = UpdateFileSafety.MoveAsideRequired(target, () => Thread.Sleep(500)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogService.Warn("Setup: " + UpdateFileSafety.BackupFailureDetails(target, Environment.ProcessPath, ex) + "; " + FileLockDiagnostics.Describe(target));
                throw;
            }
        }
        try
        {
            // Every step until the uninstaller copy is inside the rollback, so any failure leaves
            // either the restored old folder or nothing.
            Extract(archive, target);
            if (runtime is not null) runtime.Restore(dotnetRoot!, target);
            assets?.Restore(target);
            File.WriteAllText(Path.Combine(target, EditionMarker), Identity.OwnershipMarker);
            CopySetupAsUninstaller(target);
        }
        catch
        {
            // The partial target must be gone first, because RestoreBeforeCreate puts the backup
            // back at that same path.
            try { if (Directory.Exists(target)) Directory.Delete(target, true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { LogService.Warn("Setup: partial install not removed: " + cleanup.GetType().Name); }
            if (backup is not null && !InstallTargetBackup.RestoreBeforeCreate(target, backup))
                LogService.Warn("Setup: previous installation left at " + backup);
            // The original exception propagates after rollback; cleanup problems are only logged.
            throw;
        }
        if (backup is not null)
        {
            // Failing to delete the old copy after success only warns; the new installation is
            // already complete.
            try { Directory.Delete(backup, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LogService.Warn("Setup: old installation not removed: " + ex.GetType().Name); }
        }
        log("فایل‌های برنامه کپی شد ✓");
        Overall(0.75);

        log("ثبت برنامه در ویندوز و ساخت میان‌بر…");
        // Runs after extraction because the EstimatedSize value sums the files now in the target.
        Register(target);
        Overall(0.85);

        log("راه‌اندازی سرویس کنترل شبکه…");
        var helper = Path.Combine(target, HelperExe);
        // Exit code 1060 from the query means the service does not exist, which selects "create";
        // any other code selects "config".
        var configure = RunSc(ServiceRegistration.Configure(ScExe, RunSc(ScInfo("query", Identity.ServiceName)).Code == 1060 ? "create" : "config",
            Identity.ServiceName, helper, Identity.ServiceDisplayName));
        // A configuration failure throws even though files and registration are already in place.
        if (configure.Code != 0) throw new Win32Exception(configure.Code);
        if (DeferHelperStart)
            log("سرویس کنترل شبکه ثبت شد و بعد از بررسی اجرا می‌شه ✓");
        else if ((ServiceStartCode = StartService()) == 0)
            log("سرویس کنترل شبکه اجرا شد ✓");
        else
            log("⚠ سرویس کنترل شبکه اجرا نشد.");
        Overall(1);
    }

    /// <summary>Starts the installed app as the signed-in user: Explorer, which runs unelevated, opens it.</summary>
    internal static void LaunchAppDeElevated()
    {
        // The app path is a single ArgumentList item, which StartProcess quotes into Arguments
        // because UseShellExecute is false.
        var app = Path.Combine(_installDir ?? DefaultDir, AppExe);
        try
        {
            using var started = MonoCompat.StartProcess(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                // The process handle is disposed at once; Setup does not wait for Explorer or the
                // app.
                UseShellExecute = false,
                ArgumentList = { app },
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { LogService.Warn("Setup: app launch failed: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Removes the installation this uninstall belongs to: closes it, removes its service, files,
    /// shortcuts and uninstall entry, and unless KeepUserData the user's data.
    /// </summary>
    internal static void Uninstall(Action<string> log, Action<InstallProgress>? progress)
    {
        void Overall(double done) => progress?.Invoke(new("", null, done));
        // Cleared first so that only this run's registry state sets it.
        DebloatWasActive = false;
        log("پیدا کردن نسخه نصب‌شده…");
        // Throws when neither the running uninstaller's folder nor a verified previous
        // installation qualifies.
        var dir = UninstallTarget(Environment.ProcessPath, ReadMachineValue(Identity.UninstallRegistryKey, "InstallLocation"),
                      ReadMachineValue(ServiceKey, "ImagePath"))
            ?? throw new InvalidOperationException(UiLang.IsEn
                ? "No Phoenix Guardian installation was found on this system."
                : "نسخه نصب‌شده‌ای از فونیکس گاردین روی این سیستم پیدا نشد.");
        LogService.Info("Setup: uninstall " + dir);
        Overall(0.1);

        log("بستن برنامه و حذف سرویس کنترل شبکه…");
        ProcessSweep.CloseApp(AppExe, 5000, LogService.Info);
        ProcessSweep.KillUnder(new[] { dir }, LogService.Info);
        StopService();
        // 1060 means the service is already absent, which counts as success here like 0.
        var delete = RunSc(ScInfo("delete", Identity.ServiceName));
        if (delete.Code is not (0 or 1060)) throw new Win32Exception(delete.Code);
        Overall(0.4);

        log("حذف فایل‌های برنامه و میان‌برها…");
        // File.Delete raises no error for a missing shortcut, so both paths are tried
        // unconditionally.
        foreach (var shortcut in new[] { ShortcutPath(Environment.SpecialFolder.CommonDesktopDirectory), ShortcutPath(Environment.SpecialFolder.CommonPrograms) })
            File.Delete(shortcut);
        // With false, a missing uninstall key is not an error.
        Registry.LocalMachine.DeleteSubKeyTree(Identity.UninstallRegistryKey, false);
        // A positive count means some paths await deletion at restart.
        if (RemoveFolder(dir) > 0) log("⚠ چند فایل در حال استفاده بود و بعد از ری‌استارت پاک می‌شه.");
        Overall(0.7);

        using (var user = Registry.CurrentUser.OpenSubKey(Identity.UserRegistryKey, true))
        {
            // The value is in the current user's key; removing it and setting DebloatWasActive
            // lets the caller offer a restart.
            if (user?.GetValue(DebloatValue) is not null)
            {
                user.DeleteValue(DebloatValue);
                DebloatWasActive = true;
            }
        }
        log(KeepUserData ? "تنظیمات و پروفایل‌ها نگه داشته شد ✓" : "حذف تنظیمات و پروفایل‌ها…");
        // Returns at once when KeepUserData is set, so only the log line above differs between the
        // two choices.
        RemoveUserData(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        log("حذف کامل شد ✓");
        Overall(1);
    }

    /// <summary>Restarts Windows at once.</summary>
    internal static void RestartWindowsNow()
    {
        // "/r /t 0" restarts immediately; a failure to launch shutdown.exe is only logged.
        try { using var _ = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0") { UseShellExecute = false, CreateNoWindow = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { LogService.Warn("Setup: restart failed: " + ex.GetType().Name); }
    }

    /// <summary>
    /// The folder to uninstall: the one the running uninstall.exe sits in when
    /// ServiceRegistration.AllowsUninstall accepts it, else the verified previous installation.
    /// </summary>
    internal static string? UninstallTarget(string? running, string? registeredDirectory, string? registeredImage)
    {
        // The running path's folder counts only if AllowsUninstall accepts it, given whether the
        // app executable exists there and the registered folder and service image.
        var directory = running is null ? null : Path.GetDirectoryName(running);
        return directory is not null && ServiceRegistration.AllowsUninstall(directory, File.Exists(Path.Combine(directory, AppExe)),
            registeredDirectory, registeredImage is not null, registeredImage, HelperExe) ? directory : PreviousInstallDir();
    }

    /// <summary>Removes the user's data folder under <paramref name="localAppData"/> and registry key, unless KeepUserData.</summary>
    internal static void RemoveUserData(string localAppData)
    {
        // The folder and registry key are removed together or neither.
        if (KeepUserData) return;
        var data = Path.Combine(localAppData, ReleaseIdentity.Current.UserDataFolder);
        if (Directory.Exists(data)) Directory.Delete(data, true);
        Registry.CurrentUser.DeleteSubKeyTree(Identity.UserRegistryKey, false);
    }

    /// <summary>Unpacks the product that this Setup executable carries.</summary>
    internal static MemoryStream ReadPayload()
    {
        // A Setup built without the resource fails here, before any file is touched.
        using var carried = typeof(Installer).Assembly.GetManifestResourceStream(PayloadResource)
            ?? throw new InvalidDataException("This Setup carries no product payload.");
        var zip = new MemoryStream();
        PayloadCompression.Unpack(carried, zip);
        // Rewound because Unpack leaves the position at the end of what it wrote.
        zip.Position = 0;
        return zip;
    }

    /// <summary>
    /// Refuses a payload of another edition, store or release than this Setup's before anything is
    /// written: regional editions through PayloadIdentityVerifier, store and legacy builds through
    /// StorePayloadIdentityVerifier.
    /// </summary>
    internal static void VerifyPayload(Stream zip)
    {
        var release = ReleaseIdentity.Current;
        var version = typeof(Installer).Assembly.GetName().Version!;
        // The 'is "iran" or "global"' pattern binds tighter than &&: the regional path needs an
        // empty StoreId and one of those two editions.
        if (release.StoreId.Length == 0 && release.Edition is "iran" or "global")
            PayloadIdentityVerifier.Verify(zip, release.Edition, version);
        else
            StorePayloadIdentityVerifier.Verify(zip, release.StoreId.Length != 0 ? "pcmod" : "", version);
        // Both verifiers read the stream, so it is rewound for ZipArchive.
        zip.Position = 0;
    }

    private static void Extract(ZipArchive archive, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var entry in archive.Entries)
        {
            var name = InstallAssetPayload.EntryPath(entry);
            // An empty Name marks a directory entry; asset maps, the runtime archive and the
            // shared list are handled by their own steps and not written as files.
            if (entry.Name.Length == 0 || InstallAssetPayload.IsMapPath(name) || name == DesktopRuntimePayload.ArchiveName || name == SharedList) continue;
            var path = UpdateFileSafety.Under(target, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var source = entry.Open();
            // CreateNew throws when the file already exists, so a duplicate entry or a leftover
            // file aborts extraction and triggers the rollback in Install.
            using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            source.CopyTo(output);
        }
        // The helper's shared list names files of the app folder that the helper uses too.
        if (archive.GetEntry(SharedList) is { } shared)
        {
            using var reader = new StreamReader(shared.Open());
            while (reader.ReadLine() is { } line)
                if (line.Trim().Length != 0)
                    File.Copy(UpdateFileSafety.Under(target, line), UpdateFileSafety.Under(target, "NetworkHelper/" + line));
        }
    }

    /// <summary>uninstall.exe: this Setup under the name Program starts an uninstall for, with the assemblies it needs.</summary>
    private static void CopySetupAsUninstaller(string target)
    {
        var setup = Environment.ProcessPath ?? throw new InvalidOperationException("The Setup executable is unknown.");
        foreach (var file in SetupRelaunch.SetupFiles(setup))
        {
            var name = Path.GetFileName(file);
            // The Setup executable becomes uninstall.exe and its .config becomes
            // uninstall.exe.config; other files keep their names.
            name = name.Equals(Path.GetFileName(setup), StringComparison.OrdinalIgnoreCase) ? UninstallExe
                : name.Equals(Path.GetFileName(setup) + ".config", StringComparison.OrdinalIgnoreCase) ? UninstallExe + ".config" : name;
            var destination = Path.Combine(target, name);
            // Existing files are not overwritten, so files the payload already placed take
            // precedence.
            if (!File.Exists(destination)) File.Copy(file, destination);
        }
    }

    private static void Register(string target)
    {
        var uninstaller = Path.Combine(target, UninstallExe);
        using (var key = Registry.LocalMachine.CreateSubKey(Identity.UninstallRegistryKey))
        {
            key.SetValue("DisplayName", Identity.DisplayName);
            key.SetValue("DisplayVersion", DisplayVersion());
            key.SetValue("Publisher", "EvleLix");
            key.SetValue("InstallLocation", target);
            key.SetValue("DisplayIcon", Path.Combine(target, AppExe));
            // Quoted so that a folder path with spaces stays one command; the quiet form adds
            // --silent.
            key.SetValue("UninstallString", "\"" + uninstaller + "\"");
            key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --silent");
            // Bytes divided by 1024, giving kilobytes: 250,000,000 bytes is recorded as 244140.
            key.SetValue("EstimatedSize", (int)(new DirectoryInfo(target).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024), RegistryValueKind.DWord);
            // These DWORDs tell Windows not to offer modify or repair for the entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        // The Start menu shortcut is always written; the desktop one is created or removed
        // according to CreateDesktopShortcut.
        CreateShortcut(ShortcutPath(Environment.SpecialFolder.CommonPrograms), target);
        if (CreateDesktopShortcut) CreateShortcut(ShortcutPath(Environment.SpecialFolder.CommonDesktopDirectory), target);
        else File.Delete(ShortcutPath(Environment.SpecialFolder.CommonDesktopDirectory));
    }

    /// <summary>Writes a .lnk to the installed app through the Windows Script Host's shell object.</summary>
    private static void CreateShortcut(string path, string target)
    {
        // Late-bound COM: throws when the ProgID is not registered, and nothing is written until
        // Save runs.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("WScript.Shell is not available.");
        var shell = Activator.CreateInstance(shellType)!;
        var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path })!;
        var linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, AppExe) });
        linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { target });
        linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    /// <summary>The helper's WebView2 runtime: its download shown as progress, a failure only a warning the app repairs later.</summary>
    private static void EnsureWebView2(Action<string> log, Action<InstallProgress>? progress)
    {
        // The async call is blocked on synchronously; status and download reports go out through
        // the same progress callback as the rest of Install.
        var outcome = WebView2Runtime.EnsureAsync(new WebView2Runtime.EnsureContext
        {
            AccountApiUrl = BuildConfig.DefaultAccountApiUrl,
            AgentApiUrl = BuildConfig.DefaultAgentApiUrl,
            Status = _ => progress?.Invoke(new(UiLang.T("آماده‌سازی مرورگر داخلی ویندوز…"))),
            Download = new Progress<WebView2Runtime.DownloadProgress>(download =>
                progress?.Invoke(new(UiLang.T("در حال دانلود مرورگر داخلی ویندوز…"), download.Fraction, null, true))),
            Log = LogService.Info,
        }).GetAwaiter().GetResult();
        // Installed and Repaired share one message; every other outcome is a warning.
        log(outcome switch
        {
            WebView2Runtime.EnsureOutcome.AlreadyOk => "مرورگر داخلی ویندوز از قبل نصبه ✓",
            WebView2Runtime.EnsureOutcome.Installed or WebView2Runtime.EnsureOutcome.Repaired => "مرورگر داخلی ویندوز نصب شد ✓",
            _ => "⚠ مرورگر داخلی ویندوز نصب نشد؛ برنامه بعدا دوباره امتحانش می‌کنه.",
        });
    }

    /// <summary>Stops the helper service, if it is registered, and waits until it has stopped.</summary>
    private static void StopService()
    {
        var stop = RunSc(ScInfo("stop", Identity.ServiceName));
        // 1060: not installed; 1062: not started.
        if (stop.Code is 1060 or 1062) return;
        // At most 60 polls 500 ms apart, about 30 seconds; if the service never reports STOPPED,
        // the method returns anyway.
        for (var i = 0; i < 60 && !RunSc(ScInfo("query", Identity.ServiceName)).Output.Contains("STOPPED"); i++)
            Thread.Sleep(500);
    }

    /// <summary>Starts the helper service and waits for it: 0 once it runs, else the Win32 code of its failure.</summary>
    private static int StartService()
    {
        var start = RunSc(ScInfo("start", Identity.ServiceName));
        // 1056 means the service is already running, which is treated like a successful start.
        if (start.Code is not (0 or 1056)) return start.Code;
        // At most 40 polls 500 ms apart, about 20 seconds.
        for (var i = 0; i < 40; i++)
        {
            var query = RunSc(ScInfo("query", Identity.ServiceName)).Output;
            if (query.Contains("RUNNING")) return 0;
            // The exit code that sc query reports is used when it is nonzero; otherwise 1067
            // stands for a process that ended without reporting one.
            if (query.Contains("STOPPED")) return HelperServiceDiag.ParseScQueryExitCode(query) is int code and not 0 ? code : 1067;
            Thread.Sleep(500);
        }
        // ERROR_SERVICE_REQUEST_TIMEOUT: it did not reach RUNNING in time.
        return 1053;
    }

    private static ProcessStartInfo ScInfo(string operation, string service)
    {
        // Operation and service name stay separate ArgumentList items; StartProcess quotes each
        // before starting.
        var info = new ProcessStartInfo(ScExe) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add(operation);
        info.ArgumentList.Add(service);
        return info;
    }

    private static (int Code, string Output) RunSc(ProcessStartInfo info)
    {
        info.RedirectStandardOutput = true;
        using var sc = MonoCompat.StartProcess(info) ?? throw new InvalidOperationException("sc.exe did not start.");
        // Output is read to the end before waiting; waiting first can hang if sc.exe fills the
        // pipe.
        var output = sc.StandardOutput.ReadToEnd();
        sc.WaitForExit();
        return (sc.ExitCode, output);
    }

    /// <summary>
    /// Deletes the folder without following links inside it. The app and its edition marker go
    /// first, so a folder left with files in use (the running uninstall.exe) is no installation;
    /// those files are deleted at the next restart. Returns how many were left.
    /// </summary>
    private static int RemoveFolder(string dir)
    {
        var left = new List<string>();
        // The app and marker are deleted before anything else, so what remains after a partial
        // failure is not recognised as an installation.
        foreach (var first in new[] { AppExe, EditionMarker }) TryDelete(Path.Combine(dir, first), left);
        Clear(new DirectoryInfo(dir));
        // The folder itself is tried last; if files remain it lands in the list too and is
        // scheduled after them.
        TryDelete(dir, left);
        foreach (var path in left) MoveFileEx(path, null, MoveFileDelayUntilReboot);
        return left.Count;

        void Clear(DirectoryInfo folder)
        {
            // Snapshot taken before deleting, so enumeration is not disturbed by the removals.
            foreach (var entry in folder.EnumerateFileSystemInfos().ToList())
            {
                // Reparse points are not entered; TryDelete removes the link itself and leaves its
                // target's contents alone.
                if (entry is DirectoryInfo sub && (sub.Attributes & FileAttributes.ReparsePoint) == 0) Clear(sub);
                TryDelete(entry.FullName, left);
            }
        }
    }

    private static void TryDelete(string path, List<string> left)
    {
        try
        {
            // Directory deletion is non-recursive: a folder still holding locked files throws and
            // is recorded as left.
            if (Directory.Exists(path)) Directory.Delete(path);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left.Add(path); }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);

    /// <summary>
    /// Named after the display name; Register, DesktopShortcutExists and Uninstall all build the
    /// path here.
    /// </summary>
    private static string ShortcutPath(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder), Identity.DisplayName + ".lnk");

    /// <summary>
    /// Missing keys, non-string values and access errors all give null, so callers treat them as
    /// unregistered.
    /// </summary>
    private static string? ReadMachineValue(string key, string name)
    {
        try
        {
            using var opened = Registry.LocalMachine.OpenSubKey(key);
            return opened?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }
}
