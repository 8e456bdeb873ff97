namespace PhoenixGuardian.Setup;

internal sealed partial class SetupWindow
{
    /// <summary>
    /// A support report is offered where there is a failure to describe: a failed run, a rejected
    /// folder on the folder pages, and a finished install whose helper service did not start.
    /// </summary>
    private bool CanSaveSupportReport =>
        _failed
        || Kind is "ready" or "location" && _locationIssue is not null
        || Kind == "done" && !_uninstall && Installer.ServiceStartCode != 0;

#if MONO
    /// <summary>Mono's Control has no DeviceDpi: the window's own graphics give the DPI it paints at.</summary>
    private int DeviceDpi
    {
        get
        {
            using var g = CreateGraphics();
            return (int)Math.Round(g.DpiX);
        }
    }
#endif
}
