/*
 * Decodes the two base64 trust values. The update value must be a bare RSA public key of at least
 * 2048 bits, and the licence value must be a 32-byte key. Every decoding or parsing failure is
 * rethrown as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace PhoenixGuardian.Setup;

/// <summary>Verifies that regional public trust metadata contains only public keys.</summary>
public static class RegionalTrustPolicy
{
    /// <param name="updateKey">Base64-encoded RSA public-key XML.</param>
    /// <param name="licenceKey">Base64-encoded raw 32-byte Ed25519 public key.</param>
    public static void Validate(string updateKey, string licenceKey)
    {
        try
        {
            var updateXml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(updateKey));
            var root = XElement.Parse(updateXml);
            // Exactly Modulus and Exponent are allowed, with no attributes or children, so XML
            // carrying private parameters such as D or P is rejected.
            if (root.Name != "RSAKeyValue" || root.HasAttributes ||
                root.Elements().Count() != 2 || root.Elements("Modulus").Count() != 1 ||
                root.Elements("Exponent").Count() != 1 || root.Elements().Any(e => e.HasElements || e.HasAttributes))
                throw new InvalidDataException("Update metadata must contain only an RSA public key.");
            using var rsa = RSA.Create();
            rsa.FromXmlString(updateXml);
            if (rsa.KeySize < 2048)
                throw new InvalidDataException("Update trust requires RSA 2048 or stronger.");

            var licence = Convert.FromBase64String(licenceKey);
            // Length must be exactly 32 bytes, so a 31- or 33-byte value fails.
            if (licence.Length != 32 || licence.All(b => b == 0))
                throw new InvalidDataException("Licence trust requires a nonzero 32-byte Ed25519 public key.");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or XmlException or ArgumentException)
        {
            // The original exception is kept as the inner exception.
            throw new InvalidDataException("Invalid regional public trust metadata.", ex);
        }
    }
}
