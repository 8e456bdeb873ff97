using System.Text;
using PhoenixGuardian.App;
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup;

/// <summary>The support report a user saves and sends when Setup fails.</summary>
internal static class SetupSupportLog
{
    internal static string ActionLabel(bool english) => english ? "Save log for support" : "ذخیره گزارش برای پشتیبانی";

    /// <summary>The report's header and the recent lines of the Setup log; callers append their own details.</summary>
    internal static StringBuilder Create(bool uninstall, string? installPath, string? attemptId)
    {
        var report = new StringBuilder();
        report.AppendLine($"Phoenix Guardian Setup {AppInfo.Version} ({(uninstall ? "uninstall" : "install")})");
        report.AppendLine("windows : " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " x64" : " x86"));
        report.AppendLine("time    : " + LogService.ToLogStamp(DateTime.UtcNow));
        report.AppendLine("attempt : " + (attemptId ?? "-"));
        report.AppendLine("target  : " + (string.IsNullOrEmpty(installPath) ? "-" : installPath));
        report.AppendLine("--- recent log ---");
        report.AppendLine(LogService.GetRecentText().TrimEnd());
        report.AppendLine("--- setup ---");
        return report;
    }

    /// <summary>Asks where to save the report and writes it there; false when the user cancels or the write fails.</summary>
    internal static bool Save(IWin32Window? owner, string text, bool english)
    {
        using var dialog = new SaveFileDialog
        {
            Title = ActionLabel(english),
            Filter = (english ? "Text file" : "فایل متنی") + " (*.txt)|*.txt",
            FileName = "PhoenixGuardian-Setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        try
        {
            File.WriteAllText(dialog.FileName, text, new UTF8Encoding(true));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            LogService.Warn("Setup: support report not saved: " + ex.GetType().Name);
            MessageBox.Show(owner, english ? "The report could not be saved there. Choose another folder." : "گزارش اونجا ذخیره نشد. یه پوشه دیگه انتخاب کن.",
                "Phoenix Guardian", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>Shows why Setup could not start and offers to save the report that describes it.</summary>
    internal static void ShowStartupFailure(string message, SetupFailure failure, string attemptId, bool english)
    {
        var question = english ? "Save the report for support now?" : "الان گزارش رو برای پشتیبانی ذخیره کنیم؟";
        if (MessageBox.Show(message + Environment.NewLine + Environment.NewLine + question, "Phoenix Guardian",
                MessageBoxButtons.YesNo, MessageBoxIcon.Error) != DialogResult.Yes) return;
        var report = Create(false, null, attemptId);
        report.AppendLine("error   : " + message);
        report.AppendLine("detail  : " + failure.Description());
        Save(null, report.ToString(), english);
    }
}
