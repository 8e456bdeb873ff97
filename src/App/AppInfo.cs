/*
 * Holds application-wide identity values: the localized display name, the running version, an RSA
 * public key in .NET XML form for update manifests, and an update certificate thumbprint list. It
 * also provides helpers that convert between Persian, Arabic-Indic and Latin digits. Version and
 * ExactVersion both come from the assembly's informational version, read once at type
 * initialization. Version falls back to a fixed literal when that read fails, while ExactVersion
 * stays null.
 */
using System.Reflection;
using PhoenixGuardian.App.Services;
using System.Text;

namespace PhoenixGuardian.App;

public static class AppInfo
{
    public const string UpdateManifestPublicKeyXml =
        "<RSAKeyValue><Modulus>37DdHluVcBOqFp+js+A+cHpSGd5d+bzA+W5EgmIrm/TnJXQRMn+6NtMLe2tPCD69Sx5a5q7l5jwgHMTLDfCpOA1DZA1MeiHsJNTymP2QX30icVY6lwGlAyIHvdc1Ks6vTrHHsHxr97qFhqbweUygAU7mS09+TsojDd4c0NBJOG16PUj0jAOmuXU5lJFDQqw3ANSVuZXQ+ICl1swga2qQUX0HjFDt+CZVg+GSnF7r1h9Sx/Yuf8V4TIXHJ6Miul3CcsiPcTrRYjYhTQRv0o0a6ptyLp1LzPrnyYnNCfuwfk3GlamVBKAj8oy2bEaJ6OV6A3KUXS4MBrSX/F5ITrjze4DTXEN3qhBrEHdFgTKI1WSQVRkFRDEcC995rBiebfZMBh01Bzqk2oMw+kvtCiHV9+0vVv8Ky7hqUUzhTuWxZN44xyBaroZUf09tCBswBM4d4iWxuOc4MPuxoSTFmkeZdJb86i0X51YeQKnvRENvrx51X4Algt2xeDTH8TwUykoJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Expression-bodied, so the name is chosen again from UiLang.IsEn on every read rather than
    /// fixed at startup.
    /// </summary>
    public static string DisplayName =>
        UiLang.IsEn ? "Phoenix Guardian" : "فونیکس گاردین";

    private static string? ReadAssemblyVersion()
    {
        // Any failure reading the attribute is swallowed and treated the same as a missing value.
        try
        {
            string? informational = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                int plus = informational.IndexOf('+');
                // Cuts build metadata at the first '+', e.g. "1.2.3+abc" becomes "1.2.3"; a '+' at
                // index 0 fails plus > 0, so the string is kept whole.
                return plus > 0 ? informational[..plus] : informational;
            }
        }
        catch { }

        return null;
    }

    private static string ResolveVersion() => ReadAssemblyVersion() ?? "2.4.0";

    public static string Version { get; } = ResolveVersion();

    public static readonly string[] UpdatePinnedCertThumbprints = Array.Empty<string>();

    /// <summary>
    /// Informational version without the "+build" suffix, or null when it cannot be read.
    /// </summary>
    public static string? ExactVersion { get; } = ReadAssemblyVersion();
}

/// <summary>Persian/Arabic-Indic digits ↔ Latin digits helpers.</summary>
public static class PersianDigits
{
    public static string ToLatin(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        StringBuilder sb = new(input.Length);
        foreach (char c in input)
        {
            // Both digit ranges are contiguous, so subtracting the range's zero gives the value,
            // e.g. '۷' minus '۰' is 7 and '7' is appended.
            if (c >= '۰' && c <= '۹') sb.Append((char)('0' + (c - '۰')));
            else if (c >= '٠' && c <= '٩') sb.Append((char)('0' + (c - '٠')));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    public static string ToPersian(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        StringBuilder sb = new(input.Length);
        foreach (char c in input)
        {
            if (c >= '0' && c <= '9') sb.Append((char)('۰' + (c - '0')));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    public static string DigitsOnly(string? input)
    {
        // Converting first lets Persian and Arabic-Indic digits survive the 0–9 filter, e.g.
        // "۰۹۱۲-۳۴" yields "091234".
        string latin = ToLatin(input);
        StringBuilder sb = new(latin.Length);
        foreach (char c in latin)
            if (c >= '0' && c <= '9') sb.Append(c);
        return sb.ToString();
    }
}
