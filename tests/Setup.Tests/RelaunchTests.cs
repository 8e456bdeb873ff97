/*
 * SetupRelaunch.Needed is true only when the running path lies inside a non-blank target. Start
 * refuses a relaunch folder inside a target, and otherwise a copy runs with the arguments it was
 * given.
 */
namespace PhoenixGuardian.Setup.Tests;

public class RelaunchTests
{
    /// <summary>
    /// Null and blank targets are skipped. "/opt/App2" is not inside "/opt/App", so the match is by
    /// path segment, not text prefix. A trailing slash on the target still matches.
    /// </summary>
    [Theory]
    [InlineData("/opt/App/Setup.exe", "/opt/App", true)]
    [InlineData("/opt/App/sub/Setup.exe", "/opt/App/", true)]
    [InlineData("/opt/App2/Setup.exe", "/opt/App", false)]
    [InlineData("/home/me/Downloads/Setup.exe", "/opt/App", false)]
    [InlineData(null, "/opt/App", false)]
    public void RelaunchIsNeededOnlyFromInsideATarget(string? current, string target, bool needed) =>
        Assert.Equal(needed, SetupRelaunch.Needed(current, [null, " ", target]));

    [Fact]
    public void StartRunsACopyFromAFreshFolderWithTheSameArguments()
    {
        var setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
        var shots = Path.Combine(Path.GetTempPath(), "relaunch-" + Guid.NewGuid().ToString("N"));
        // With the temp folder as a target, the relaunch folder lands inside it, so Start throws
        // before copying anything.
        Assert.Throws<InvalidOperationException>(() => SetupRelaunch.Start(setup, [], [Path.GetTempPath()], null, null));
        SetupRelaunch.Start(setup, ["--render-shots", shots], [Path.GetDirectoryName(setup)], null, null);
        var done = Path.Combine(shots, "2_done.png");
        // Polls for up to 120 × 500 ms = 60 s for the copy's screenshot.
        for (var i = 0; i < 120 && !File.Exists(done); i++) Thread.Sleep(500);
        Assert.True(File.Exists(done));
    }
}
