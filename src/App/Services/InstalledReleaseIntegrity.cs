using System.Security.Cryptography;
using System.Text;
using static PhoenixGuardian.App.Services.InstallSecurity;

namespace PhoenixGuardian.App.Services;

/// <summary>
/// A release lists its installed files in "install-integrity.v1", one line per file: the file's
/// lowercase SHA-256 hex, one space and its relative path, each line ending in "\n". The
/// manifest is signed with the release's update key (RSA, SHA-256, PKCS#1 v1.5) in
/// "install-integrity.v1.sig".
/// </summary>
internal static class InstalledReleaseIntegrity
{
    internal const string Manifest = "install-integrity.v1";
    internal const string Signature = Manifest + ".sig";
    private const long MaximumManifestBytes = 1024 * 1024;
    private const long MaximumSignatureBytes = 1024;
    private const long MaximumFileBytes = 128L * 1024 * 1024;

    /// <summary>The target itself need not exist yet; the existing part of its chain is checked.</summary>
    internal static bool SupportsInstallTarget(string target, out PathProtectionException? failure)
    {
        failure = null;
        try
        {
            using (ProtectedReadLease.OpenInstallTarget(target, canonical: true))
                return true;
        }
        catch (PathProtectionException error)
        {
            failure = error;
            return false;
        }
    }

    /// <summary>Any failure, including a key the build cannot provide, is a refusal.</summary>
    internal static bool VerifyPreviousInstallation(ProtectedReadLease files)
    {
        try
        {
            return Verify(files.ReadFile(Manifest, MaximumManifestBytes),
                files.ReadFile(Signature, MaximumSignatureBytes),
                ReleaseIdentity.Current.VerificationKey(AppInfo.UpdateManifestPublicKeyXml),
                relative => files.HashFile(relative, MaximumFileBytes)) && files.Current();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The signature is checked before the manifest is read; then every line must parse and every
    /// listed file must hash to its line.
    /// </summary>
    internal static bool Verify(byte[] manifest, byte[] signature, string publicKeyXml, Func<string, string> hash)
    {
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(publicKeyXml);
            if (!rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;
        }
        string text;
        try { text = new UTF8Encoding(false, true).GetString(manifest); }
        catch (ArgumentException) { return false; }
        if (!text.EndsWith("\n", StringComparison.Ordinal)) return false;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Manifest, Signature };
        var entries = new List<(string Sha256, string Relative)>();
        foreach (string line in text[..^1].Split('\n'))
        {
            if (line.Length < 66 || line[64] != ' ' ||
                !line.Take(64).All(static c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f') ||
                !CanonicalProtectedRelative(line[65..]) || !names.Add(line[65..]))
                return false;
            entries.Add((line[..64], line[65..]));
        }
        return entries.All(entry => hash(entry.Relative) == entry.Sha256);
    }
}
