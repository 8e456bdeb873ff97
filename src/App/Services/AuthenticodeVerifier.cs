using System.Security.Cryptography.X509Certificates;

namespace PhoenixGuardian.App.Services;

internal static class AuthenticodeVerifier
{
    /// <summary>
    /// The file's Authenticode signature must verify and its signer's thumbprint must be one of the
    /// pins; any error is a refusal.
    /// </summary>
    internal static bool VerifyPinned(string path, IReadOnlyCollection<string> pins, out string reason)
    {
        try
        {
            uint trust = WebView2Runtime.WinVerifyTrustFile(path);
            if (trust != 0)
            {
                reason = $"WinVerifyTrust=0x{trust:X8}";
                return false;
            }
            // Read only after WinVerifyTrust passed, so the certificate belongs to a verified signature.
            using var embedded = X509Certificate.CreateFromSignedFile(path);
            using var certificate = new X509Certificate2(embedded);
            reason = pins.Contains(certificate.Thumbprint, StringComparer.OrdinalIgnoreCase)
                ? string.Empty : "signer not pinned: " + certificate.Thumbprint;
            return reason.Length == 0;
        }
        catch (Exception error)
        {
            reason = "verify error: " + error.GetType().Name;
            return false;
        }
    }
}
