/*
 * Tests for InstallSecurity and the code built on it. Relative paths must be plain and canonical
 * to be accepted. On the host these tests run on, every folder operation is refused as
 * UnsupportedStorage and nothing is created. A signed integrity manifest is accepted only when its
 * signature, its exact line format and every listed hash check out.
 */
using System.Security.Cryptography;
using System.Text;
using PhoenixGuardian.App.Services;
using static PhoenixGuardian.App.Services.InstallSecurity;

namespace PhoenixGuardian.Setup.Tests;

public class InstallSecurityTests
{
    /// <summary>
    /// 64 lowercase hex characters, the length of a SHA-256 digest in hex. The manifest test also
    /// uses its uppercase form as {1} to show that case matters.
    /// </summary>
    private static readonly string Hash = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));

    /// <summary>
    /// IsType matches the exact type, not a derived one, so the action must throw a
    /// PathProtectionException itself. Refusal then hands back that exception's Failure.
    /// </summary>
    private static PathFailure Refusal(Action action) => Assert.IsType<PathProtectionException>(Record.Exception(action)).Failure;

    /// <summary>
    /// From the rows, a path is accepted only if it is relative and uses forward slashes. It must
    /// have no empty, "." or ".." segment, no colon or backslash, and no leading space, trailing
    /// space or trailing dot.
    /// </summary>
    [Theory]
    [InlineData("PhoenixGuardian.exe", true)]
    [InlineData("NetworkHelper/PhoenixGuardian.NetworkHelper.exe", true)]
    [InlineData("PingPlatform/Assets/Store Logo.png", true)]
    [InlineData("", false)]
    [InlineData("/PhoenixGuardian.exe", false)]
    [InlineData("C:/PhoenixGuardian.exe", false)]
    [InlineData("file.exe:stream", false)]
    [InlineData("NetworkHelper\\helper.exe", false)]
    [InlineData("NetworkHelper//helper.exe", false)]
    [InlineData("NetworkHelper/", false)]
    [InlineData("./app.exe", false)]
    [InlineData("NetworkHelper/../app.exe", false)]
    [InlineData("..", false)]
    [InlineData("app.exe.", false)]
    [InlineData("app.exe ", false)]
    [InlineData(" app.exe", false)]
    public void CanonicalProtectedRelativeAcceptsOnlyPlainRelativePaths(string relative, bool accepted)
        => Assert.Equal(accepted, CanonicalProtectedRelative(relative));

    /// <summary>
    /// UNC, drive-letter, Unix and relative paths all get the same refusal from every entry point.
    /// InstallTargetValidation.Check wraps it in an InvalidOperationException whose inner exception
    /// carries the Failure.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Program Files\Phoenix Guardian")]
    [InlineData(@"\\server\share\Phoenix Guardian")]
    [InlineData("/tmp")]
    [InlineData("relative")]
    public void WithoutWindowsEveryFolderIsUnsupportedStorage(string path)
    {
        Assert.Equal(PathFailure.UnsupportedStorage, Refusal(() => ProtectedReadLease.OpenInstallTarget(path)));
        Assert.Equal(PathFailure.UnsupportedStorage, Refusal(() => ProtectedReadLease.OpenInstallTarget(path, canonical: true)));
        Assert.Equal(PathFailure.UnsupportedStorage, Refusal(() => ProtectedReadLease.PrepareInstallParents(path)));
        Assert.False(InstalledReleaseIntegrity.SupportsInstallTarget(path, out var failure));
        Assert.Equal(PathFailure.UnsupportedStorage, failure!.Failure);
        var rejected = Assert.IsType<InvalidOperationException>(Record.Exception(() => InstallTargetValidation.Check(path)));
        Assert.Equal(PathFailure.UnsupportedStorage, Assert.IsType<PathProtectionException>(rejected.InnerException).Failure);
        Assert.False(PreviousInstallOwnership.IsVerified(path));
    }

    [Fact]
    public void WithoutWindowsNothingIsCreatedLeasedOrTrusted()
    {
        string fresh = Path.Combine(Path.GetTempPath(), "pg-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(PathFailure.UnsupportedStorage, Refusal(() => CreateDirectoryNew(fresh, BuildProtectedSecurity(inherit: true, includeSystem: true))));
        // The refused creation must leave no folder behind at the fresh path.
        Assert.False(Directory.Exists(fresh));
        foreach (var role in new[] { ProtectedInstallRole.App, ProtectedInstallRole.Helper })
            Assert.Equal(PathFailure.UnsupportedStorage, Refusal(() => ProtectedReadLease.OpenCurrentInstallation(role, 96)));
        // Borrowing the current installation fails, and it reports CustodyOpen as the stage it
        // stopped at.
        Assert.False(PingVpnProtectedInstallerReceipt.TryBorrowCurrentInstallation(out _, out var stage));
        Assert.Equal(PingVpnProtectedInstallerReceipt.ReadinessStage.CustodyOpen, stage);
        // With a pin of "00", verifying the test assembly fails, and the failure must come with a
        // non-empty reason.
        Assert.False(AuthenticodeVerifier.VerifyPinned(typeof(InstallSecurityTests).Assembly.Location, ["00"], out string reason));
        Assert.NotEmpty(reason);
    }

    /// <summary>
    /// Each manifest line is "&lt;hash&gt; &lt;relative&gt;" with one space and ends in LF. A blank
    /// line, a missing final newline, CRLF, a case-only duplicate, an uppercase hash, a
    /// non-canonical path or an entry for the signature file is rejected. The "wrong.exe" row fails
    /// only because the resolver returns 64 zeros for that path instead of Hash.
    /// </summary>
    [Theory]
    [InlineData("{0} a.exe\n{0} NetworkHelper/b.dll\n", false, true)]
    [InlineData("{0} a.exe\n", true, false)]
    [InlineData("{0} a.exe\n{0} wrong.exe\n", false, false)]
    [InlineData("{0} a.exe", false, false)]
    [InlineData("{0} a.exe\n\n", false, false)]
    [InlineData("{0} a.exe\r\n", false, false)]
    [InlineData("{0} a.exe\n{0} A.EXE\n", false, false)]
    [InlineData("{0} install-integrity.v1.sig\n", false, false)]
    [InlineData("{1} a.exe\n", false, false)]
    [InlineData("{0}  a.exe\n", false, false)]
    [InlineData("{0} ../a.exe\n", false, false)]
    public void IntegrityNeedsTheSignatureAPlainManifestAndEveryHash(string lines, bool badSignature, bool accepted)
    {
        // A fresh 2048-bit key signs the exact manifest bytes with SHA-256 and PKCS#1 padding.
        // Only its public half, as XML, is passed to Verify.
        using var key = RSA.Create();
        key.KeySize = 2048;
        byte[] manifest = Encoding.UTF8.GetBytes(string.Format(lines, Hash, Hash.ToUpperInvariant()));
        byte[] signature = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Flipping the low bit of the first byte leaves the manifest intact, so only the signature
        // check can reject it.
        if (badSignature) signature[0] ^= 1;
        Assert.Equal(accepted, InstalledReleaseIntegrity.Verify(manifest, signature, key.ToXmlString(false),
            relative => relative == "wrong.exe" ? new string('0', 64) : Hash));
    }

    [Theory]
    [InlineData("Unreadable", "unreadable")]
    [InlineData("UnsupportedStorage", "unsupported_storage")]
    [InlineData("UnsupportedPermissions", "unsupported_permissions")]
    [InlineData("UnsafePermissions", "unsafe_permissions")]
    [InlineData("Changed", "changed")]
    public void SetupFailureNamesEachPathFailure(string failure, string code)
    {
        // FromException looks through the outer InvalidOperationException to the
        // PathProtectionException and names its Failure in snake case. Clearing Detail with "with"
        // leaves only stage and code to compare.
        var error = new InvalidOperationException("rejected", new PathProtectionException(@"C:\Phoenix Guardian",
            (PathFailure)Enum.Parse(typeof(PathFailure), failure)));
        Assert.Equal(new SetupFailure("path_validation", code), SetupFailure.FromException(error, "path_validation") with { Detail = default });
    }
}
