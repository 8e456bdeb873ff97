using System.Diagnostics;
using Microsoft.Win32;
using PhoenixGuardian.App;
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup;

/// <summary>Installs, upgrades and removes Phoenix Guardian from the payload this Setup carries.</summary>
internal static class Installer
{
    /// <summary>One progress report: a status line, a download fraction and the overall fraction, each optional.</summary>
    internal sealed record InstallProgress(string Status, double? DownloadFraction = null, double? Overall = null, bool ShowDownloadProgress = false);

    /// <summary>The product this Setup installs: payload.zip, compressed as PayloadCompression.Unpack reads it.</summary>
    internal const string PayloadResource = "PhoenixGuardian.Setup.payload";
    private const string AppExe = "PhoenixGuardian.exe";
    private const string HelperExe = @"NetworkHelper\PhoenixGuardian.NetworkHelper.exe";
    private static readonly InstallationIdentity Identity = InstallationIdentity.Current;
    private static string? _installDir;

    internal static string AppName => AppInfo.DisplayName;

    internal static string DefaultDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Identity.FolderName);

    internal static int EstimatedInstallMb => 300;

    internal static bool CreateDesktopShortcut { get; set; } = true;
    internal static bool KeepUserData { get; set; } = true;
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
            var path = dir is null ? null : Path.Combine(dir, AppExe);
            if (path is null || !File.Exists(path)) return "";
            var version = FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";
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
        var location = ReadMachineValue(Identity.UninstallRegistryKey, "InstallLocation");
        var image = ReadMachineValue(@"SYSTEM\CurrentControlSet\Services\" + Identity.ServiceName, "ImagePath");
        return PreviousInstallOwnership.PreferredPath(location, image, DefaultDir, _ => true) is { } dir &&
            PreviousInstallOwnership.IsVerified(dir, Identity.OwnershipMarker, Identity.IsGlobal || Identity.IsStore, AppInfo.UpdatePinnedCertThumbprints)
            ? dir : null;
    }

    internal static bool DesktopShortcutExists() => File.Exists(ShortcutPath(Environment.SpecialFolder.CommonDesktopDirectory));

    /// <summary>Refuses a target that overlaps the previous installation or breaks the installation path rules.</summary>
    internal static void CheckPreviousInstallTarget(string? prior, string target)
    {
        if (prior is not null && PreviousInstallOwnership.Overlaps(prior, target))
            throw new InvalidOperationException(UiLang.IsEn
                ? "The new folder must not be inside the previous installation or contain it."
                : "پوشه جدید نباید داخل نصب قبلی باشه یا اون رو در بر بگیره.");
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

    internal static void Install(Action<string> log, Action<InstallProgress>? progress, bool requireVacantTarget, bool exactTarget) =>
        throw new NotImplementedException();

    internal static void LaunchAppDeElevated() => throw new NotImplementedException();

    internal static void Uninstall(Action<string> log, Action<InstallProgress>? progress) => throw new NotImplementedException();

    internal static void RestartWindowsNow() => throw new NotImplementedException();

    /// <summary>Unpacks the product that this Setup executable carries.</summary>
    internal static MemoryStream ReadPayload()
    {
        using var carried = typeof(Installer).Assembly.GetManifestResourceStream(PayloadResource)
            ?? throw new InvalidDataException("This Setup carries no product payload.");
        var zip = new MemoryStream();
        PayloadCompression.Unpack(carried, zip);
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
        if (release.StoreId.Length == 0 && release.Edition is "iran" or "global")
            PayloadIdentityVerifier.Verify(zip, release.Edition, version);
        else
            StorePayloadIdentityVerifier.Verify(zip, release.StoreId.Length != 0 ? "pcmod" : "", version);
        zip.Position = 0;
    }

    private static string ShortcutPath(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder), Identity.DisplayName + ".lnk");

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
