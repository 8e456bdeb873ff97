// Phoenix Guardian — Installer Entry Point
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var exeStem = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        var ownerMaintenance = OwnerMaintenancePolicy.Parse(args, exeStem);
        if (ownerMaintenance == OwnerMaintenancePolicy.Mode.Invalid) return OwnerMaintenancePolicy.InvalidArguments;
        var maintenance = ownerMaintenance==OwnerMaintenancePolicy.Mode.Maintenance;
        // --render-shots / --uninstall run from where they were started.
        bool maintenanceArg=args.Any(a=>a.Equals("--uninstall",StringComparison.OrdinalIgnoreCase)||
            a.Equals("--render-shots",StringComparison.OrdinalIgnoreCase));
        // Installs and updates relaunch from a separate folder so that the running Setup image
        // never sits inside a directory it is about to replace.
        var shouldRelaunch = !maintenance &&
            !maintenanceArg &&
            !exeStem.Equals("uninstall", StringComparison.OrdinalIgnoreCase);
        try
        {
            if (shouldRelaunch)
            {
                var current = Environment.ProcessPath;
                var targets=new[]{Installer.PreviousInstallDir(), Installer.DefaultDir};
                if(SetupRelaunch.Needed(current,targets))
                {
                    // The app that launched Setup gets up to 30 seconds to exit before the copy
                    // starts, so its files are less likely to be locked.
                    ProcessSweep.WaitForParentApp("PhoenixGuardian.exe",30000,LogService.Info);
                    SetupRelaunch.Start(current, args, targets,null,null);
                    // This process exits with 0 after starting the relaunched copy, which then
                    // carries the real result.
                    return 0;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Error("Setup: detach from installation failed", ex);
            return FailStartup(args, "managed_relaunch", ex, "فایل نصب را به پوشهٔ Downloads منتقل کن و دوباره اجرا کن.",
                "Move the installer to Downloads and run it again.");
        }
        try
        {
            return Run(args, exeStem, maintenance);
        }
        catch (Exception ex) when (maintenance)
        {
            LogService.Error("Setup: owner maintenance failed", ex);
            // Maintenance failures return the Windows generic install failure code without showing
            // any UI.
            return OwnerMaintenancePolicy.Failed;
        }
        catch (Exception ex) when (shouldRelaunch)
        {
            // A readable story and an exit code both make a failed startup observable.
            LogService.Error("Setup: startup failed", ex);
            return FailStartup(args, "managed_startup", ex, "نصاب باز نشد. گزارش را ذخیره کن و برای پشتیبانی بفرست.",
                "Setup could not start. Save the log for support.");
        }
        finally
        {
            // Runs on every exit path of a normal install, including a successful return.
            if (shouldRelaunch) SetupTelemetry.FinishAfterWindowCloses();
        }
    }

    /// <summary>
    /// Records the startup failure, shows it in the Setup language and returns the failure exit code.
    /// </summary>
    private static int FailStartup(string[] args, string stage, Exception error,
        string fa, string en)
    {
        // Only an exact "en" selects English. Any other value after --lang gives Farsi.
        var idx = Array.FindIndex(args, a => a == "--lang");
        // Same resolution as Run: the language the story would use
        var english = idx >= 0 && idx + 1 < args.Length
            ? args[idx + 1] == "en"
            : UiLang.Remembered() == "en";
        var telemetry=new SetupTelemetry(true);
        var failure=SetupFailure.FromException(error,stage);
        telemetry.QueueFailure(failure);
        SetupSupportLog.ShowStartupFailure(english ? en : fa, failure, telemetry.AttemptId, english);
        SetupTelemetry.FinishAfterWindowCloses();
        return 1603;
    }

    private static int Run(string[] args, string exeStem, bool maintenance)
    {
        var uninstall =
            args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(exeStem, "uninstall", StringComparison.OrdinalIgnoreCase);
        var silent = args.Any(a => string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase));

        UiLang.DictionarySource = () => typeof(Program).Assembly.GetManifestResourceStream("PhoenixGuardian.Setup.en.json");
        var li = Array.FindIndex(args, a => a == "--lang");
        // An unknown or missing --lang value falls back to the remembered language, and to Farsi
        // if none is remembered.
        UiLang.Set(li >= 0 && li + 1 < args.Length ? (args[li + 1] == "en" ? "en" : "fa") : (UiLang.Remembered() ?? "fa"));

        // Screenshot harness: render the Setup pages off-screen and exit.
        var si = Array.FindIndex(args, a => a == "--render-shots");
        if (si >= 0 && si + 1 < args.Length)
        {
            ApplicationConfiguration.Initialize();
            // Environment.Exit ends the process before the mutex is taken, so a render run never
            // blocks a real installer.
            Environment.Exit(SetupWindow.RenderShots(args[si + 1], uninstall));
        }

        // Single instance: only one installer runs at a time.
        using var mutex = new Mutex(true, "Global\\PhoenixGuardianSetup", out var first);
        if (!first)
        {
            if (!silent)
                MessageBox.Show(UiLang.T("نصب\u200cکننده همین حالا بازه. اول همون رو تموم کن."),
                    "Phoenix Guardian", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // A second non-maintenance instance reports success so that it does not look like a
            // failed install; a maintenance caller gets the Windows "another installation in
            // progress" code, which it can tell apart from a failure.
            return maintenance ? OwnerMaintenancePolicy.Busy : 0;
        }
        try
        {
            if (uninstall && silent)
            {
                // Silent uninstall — for automated uninstallation.
                try { Installer.Uninstall(_ => { }, null); }
                catch (Exception ex) { LogService.Error("Setup: silent uninstall failed", ex); return 1; }
                // The log callback is discarded, so only a thrown exception reports failure,
                // returned as exit code 1.
                return 0;
            }
            ApplicationConfiguration.Initialize();
            // Maintenance runs defer starting the helper.
            Installer.DeferHelperStart = maintenance;
            using var form = new SetupWindow(uninstall, maintenance);
            form.ReportInitialLocationBlock();
            Application.Run(form);
            return maintenance ? form.MaintenanceExitCode : 0;
        }
        finally
        {
            // ReleaseMutex throws if this thread no longer owns the mutex. That exception is
            // ignored because disposal follows anyway.
            try { mutex.ReleaseMutex(); } catch { /* already released */ }
        }
    }
}
