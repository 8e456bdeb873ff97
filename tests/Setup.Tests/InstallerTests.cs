/*
 * Tests for Installer and WebView2Runtime, run against the real file system, a real child process
 * and a loopback HTTP server. Temporary folders come from NewFolder and are not removed
 * afterwards. The static Installer settings these tests change are reset in finally blocks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup.Tests;

public class InstallerTests
{
    /// <summary>
    /// Makes a uniquely named temp folder, and each named file in it holds the single byte "x".
    /// </summary>
    private static string NewFolder(params string[] files)
    {
        var dir = Path.Combine(Path.GetTempPath(), "pg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var file in files) File.WriteAllText(Path.Combine(dir, file), "x");
        return dir;
    }

    [Fact]
    public void InstallOnARejectedFolderReportsTheRejectionAndWritesNothing()
    {
        // The target sits two levels below a folder that does not exist. Checking that its parent
        // is still absent shows the refusal came before anything was created.
        var target = Path.Combine(Path.GetTempPath(), "pg-" + Guid.NewGuid().ToString("N"), "PhoenixGuardian");
        var lines = new List<string>();
        Installer.SetInstallDir(target);
        var error = Assert.Throws<InvalidOperationException>(() => Installer.Install(lines.Add, null, true, false));
        Assert.Equal(InstallSecurity.PathFailure.UnsupportedStorage, Assert.IsType<InstallSecurity.PathProtectionException>(error.InnerException).Failure);
        // Exactly one line reaches the callback before the refusal.
        Assert.Single(lines);
        Assert.False(Directory.Exists(Path.GetDirectoryName(target)));
    }

    /// <summary>
    /// Resolve maps "same" and "helper" to dir and anything else to the other folder. A service
    /// value becomes the image path of the helper executable under that folder. The rows show that
    /// one matching source is enough when dir holds the app. Any source pointing at the other
    /// folder, or an app that is missing, gives null.
    /// </summary>
    [Theory]
    [InlineData(true, "same", null, true)]
    [InlineData(true, null, "helper", true)]
    [InlineData(false, null, null, false)]
    [InlineData(true, "other", null, false)]
    [InlineData(true, "same", "other", false)]
    public void UninstallAcceptsOnlyTheFolderItsRegistrationPointsAt(bool hasApp, string? location, string? service, bool accepted)
    {
        var dir = hasApp ? NewFolder("PhoenixGuardian.exe", "uninstall.exe") : NewFolder("uninstall.exe");
        var other = NewFolder("PhoenixGuardian.exe");
        string? Resolve(string? which, Func<string, string> shape) => which is null ? null : shape(which == "same" || which == "helper" ? dir : other);
        var registered = Resolve(location, d => d);
        var image = Resolve(service, d => ServiceRegistration.ImagePath(Path.Combine(d, @"NetworkHelper\PhoenixGuardian.NetworkHelper.exe")));
        Assert.Equal(accepted ? dir : null, Installer.UninstallTarget(Path.Combine(dir, "uninstall.exe"), registered, image));
    }

    [Fact]
    public void SilentUninstallWithNoInstallationExitsWithOne()
    {
        // Runs the built Setup.exe under mono. With nothing installed, a silent uninstall must end
        // within 60 s with exit code 1.
        using var setup = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe") + " --uninstall --silent") { UseShellExecute = false })!;
        Assert.True(setup.WaitForExit(60000));
        Assert.Equal(1, setup.ExitCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeepUserDataDecidesWhetherTheDataFolderGoes(bool keep)
    {
        var local = NewFolder();
        var data = Path.Combine(local, "PhoenixGuardian", "profiles");
        Directory.CreateDirectory(data);
        // KeepUserData is static, so the finally block restores true before any later test runs.
        Installer.KeepUserData = keep;
        try { Installer.RemoveUserData(local); }
        finally { Installer.KeepUserData = true; }
        Assert.Equal(keep, Directory.Exists(data));
    }

    /// <summary>
    /// The partial file holds one byte, so the download asks for "bytes=1-". The server answers
    /// 416, and DownloadAsync must then throw and delete the partial. part[..^5] removes ".part" to
    /// give the final path.
    /// </summary>
    [Fact]
    public async Task RuntimeDownloadDropsAPartialTheServerCannotResume()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var part = Path.Combine(NewFolder("runtime.exe.part"), "runtime.exe.part");
        var server = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var request = new StringBuilder();
            while (!request.ToString().Contains("\r\n\r\n")) request.Append((char)stream.ReadByte());
            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 416 Range Not Satisfiable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            stream.Write(answer, 0, answer.Length);
            return request.ToString();
        });
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/runtime.exe";
        await Assert.ThrowsAsync<HttpRequestException>(() => WebView2Runtime.DownloadAsync(url, part[..^5], null, CancellationToken.None));
        listener.Stop();
        Assert.Contains("Range: bytes=1-", await server);
        Assert.False(File.Exists(part));
    }

    /// <summary>
    /// A null prior means no previous install. "/" and relative targets are refused on their own,
    /// and nesting is refused in either direction.
    /// </summary>
    [Theory]
    [InlineData("/srv/pg", "/srv/pg/inner")]
    [InlineData("/srv/pg/inner", "/srv/pg")]
    [InlineData(null, "/")]
    [InlineData(null, "relative/pg")]
    public void TargetsOverlappingThePreviousInstallOrNotAbsoluteAreRefused(string? prior, string target) =>
        Assert.Throws<InvalidOperationException>(() => Installer.CheckPreviousInstallTarget(prior, target));
}
