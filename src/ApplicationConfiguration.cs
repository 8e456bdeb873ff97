/*
 * Sets WinForms visual styles, GDI text rendering and per-monitor DPI awareness; it must run
 * before any window is created.
 */
using System.Windows.Forms;
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
