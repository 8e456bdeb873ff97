/*
 * Finds the directory of an earlier installation and decides whether Setup may treat it as its
 * own. PreferredPath chooses between the uninstall-key location and the directory derived from the
 * service image, normalising both through LocalPath. SamePath, Overlaps and IsDedicatedPath
 * compare candidates with the target and with protected folders. IsVerified reads through one
 * ProtectedReadLease to check the edition marker and either the signed manifest or, for older
 * installs, both executables' version info and Authenticode pins. It answers false on any
 * exception.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PhoenixGuardian.App.Services;
using static PhoenixGuardian.App.Services.InstallSecurity;

namespace PhoenixGuardian.Setup;

/// <summary>
/// Locates a previous installation from the uninstall key or the service registration
/// and verifies its binaries by their own signatures instead of trusting registry data.
/// </summary>
internal static class PreviousInstallOwnership
{
    /// <summary>
    /// Optional marker file; when it is present, its trimmed UTF-8 text must equal the expected
    /// edition.
    /// </summary>
    private const string EditionMarker = "guardian-edition.txt";
    /// <summary>
    /// The exact signer subject the running Setup must carry before its own thumbprint is added as
    /// a pin.
    /// </summary>
    private const string Publisher = "CN=Belmedor SIA, O=Belmedor SIA, L=Riga, C=LV";
    private const string App = "PhoenixGuardian.exe";
    private const string Helper = "NetworkHelper/PhoenixGuardian.NetworkHelper.exe";
    private const int MaximumExecutableBytes = 128 * 1024 * 1024;

    /// <summary>
    /// Chooses where a legacy (pre-signed-manifest) installation lives: prefer
    /// the uninstall key's path whenever it still holds the app, otherwise fall
    /// back to the registered service image (or the default target) after full
    /// verification.
    /// </summary>
    internal static string? PreferredPath(string? registeredLocation, string? serviceImage, string defaultTarget, Func<string, bool> verifyDiscovered)
    {
        // A registered location is returned on the presence of the app alone; only the discovered
        // path goes through verifyDiscovered.
        var registered = LocalPath(registeredLocation);
        if (registered is not null && File.Exists(Path.Combine(registered, App)))
            return registered;
        // A null service image falls back to the default target, but an unparsable one yields null
        // with no fallback.
        var discovered = serviceImage is null ? defaultTarget : ServiceDirectory(serviceImage);
        return discovered is not null && File.Exists(Path.Combine(discovered, App)) && verifyDiscovered(discovered) ? discovered : null;
    }

    private static string? ServiceDirectory(string image)
    {
        var value = image.Trim();
        // The image must be fully quoted and contain no '%', so nothing depends on
        // environment-variable expansion.
        if (value.Length < 3 || value[0] != '"' || value[^1] != '"' || value.Contains('%')) return null;
        var imagePath = LocalPath(value[1..^1]);
        if (imagePath is null) return null;
        // Two levels up from the helper image:
        // "C:\PG\NetworkHelper\PhoenixGuardian.NetworkHelper.exe" gives "C:\PG".
        var directory = Path.GetDirectoryName(Path.GetDirectoryName(imagePath));
        return directory is not null && ServiceRegistration.Matches(value, Path.Combine(directory, Helper)) ? directory : null;
    }

    private static string? LocalPath(string? raw)
    {
        var value = raw?.Trim();
        // Only drive-absolute paths such as "D:\x" pass. UNC and relative paths, a bare "C:\"
        // (under four characters) and values containing quotes, newlines or NUL return null.
        if (value is null || value.Length < 4 || !char.IsAsciiLetter(value[0]) || value[1] != ':' || value[2] != '\\' || value.IndexOfAny(['"', '\r', '\n', '\0']) >= 0) return null;
        // GetFullPath collapses ".." segments, and normalisation failures return null instead of
        // throwing.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)); }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return null; }
    }

    internal static bool Matches(string? registered, string target, Func<string, bool> verify)
        => registered is not null && SamePath(registered, target) && verify(target);
    /// <summary>
    /// Compares case-insensitively after normalisation, so "C:\PG\" equals "c:\pg".
    /// </summary>
    internal static bool SamePath(string left, string right)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Identical paths do not overlap; only a nested pair, in either direction, does.
    /// </summary>
    internal static bool Overlaps(string previous, string target) => !SamePath(previous, target) && (SetupRelaunch.IsWithin(previous, target) || SetupRelaunch.IsWithin(target, previous));
    internal static bool IsDedicatedPath(string directory)
    {
        // Existing legacy installs may use a custom app-owned directory. Reject
        // only a legacy path that is an ancestor of a protected system/user root
        // instead of applying arbitrary hardcoded leaf-name patterns.
        return new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile,
        }.Select(Environment.GetFolderPath).Where(path => path.Length != 0)
            .All(path => !SetupRelaunch.IsWithin(directory, path));
    }

    internal static bool IsVerified(
        string directory, string expectedMarker = "iran", bool requireMarker = false,
        IReadOnlyCollection<string>? publisherPins = null,
        bool requireSignedManifest = false)
    {
        try
        {
            if(!IsDedicatedPath(directory))return false;
            using var files=ProtectedReadLease.OpenInstallTarget(directory, false, 96);
            // Without a marker file the check continues unless requireMarker is set; the marker
            // read is capped at 32 bytes.
            if(!InstallTargetValidation.IsVacant(Path.Combine(directory,EditionMarker))){
                files.OpenFile(EditionMarker,32);
                if(System.Text.Encoding.UTF8.GetString(files.ReadFile(EditionMarker,32)).Trim()!=expectedMarker)return false;
            }else if(requireMarker) return false;
            // New releases carry a signed all-file manifest. Older files remain
            // updateable when both executables verify against a trusted publisher.
            if(requireSignedManifest || !InstallTargetValidation.IsVacant(Path.Combine(directory,InstalledReleaseIntegrity.Manifest)) ||
                !InstallTargetValidation.IsVacant(Path.Combine(directory,InstalledReleaseIntegrity.Signature)))
                return InstalledReleaseIntegrity.VerifyPreviousInstallation(files);

            // Reached only when no manifest is required and neither the manifest nor its signature
            // exists; either file alone sends the decision to manifest verification.
            var pins=(publisherPins??[]).ToList();
            var processPath=Environment.ProcessPath;
            // The running Setup's own signer becomes a pin when ReadPublisherPin accepts it.
            if(processPath is not null&&ReadPublisherPin(processPath)is{} current)pins.Add(current);
            // With no pins the legacy install is refused. The helper is checked only if the app
            // passes, and files.Current() must also return true.
            return pins.Count>0&&IsLegacyExecutable(files,App,"PhoenixGuardian",pins) &&
                IsLegacyExecutable(files,Helper,"PhoenixGuardian.NetworkHelper",pins)&&
                files.Current();
        }
        catch(Exception)
        {
            // Any failure, including lease or signature errors, counts as not verified.
            return false;
        }
    }

    /// <summary>
    /// Returns the embedded signer's thumbprint only if its subject matches exactly and the file
    /// verifies against that same thumbprint; a CryptographicException gives null.
    /// </summary>
    private static string? ReadPublisherPin(string setup)
    {
        try{
            using var embedded=X509Certificate.CreateFromSignedFile(setup);
            using var certificate=new X509Certificate2(embedded);
            return certificate.Subject==Publisher
                &&AuthenticodeVerifier.VerifyPinned(setup,[certificate.Thumbprint],out _)
                ?certificate.Thumbprint:null;
        }catch(CryptographicException){return null;}
    }

    private static bool IsLegacyExecutable(ProtectedReadLease files, string relative, string name, IReadOnlyCollection<string> pins)
    {
        files.OpenFile(relative,MaximumExecutableBytes);
        var path=Path.Combine(files.RootPath,relative.Replace('/',Path.DirectorySeparatorChar));
        var version=System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        // CompanyName must be "Phoenix", and OriginalFilename must be the stem plus .exe or .dll,
        // e.g. "PhoenixGuardian.exe" or "PhoenixGuardian.dll" for the app.
        if(version.CompanyName!="Phoenix"||
            (version.OriginalFilename!=name+".exe"&&version.OriginalFilename!=name+".dll"))return false;
        return AuthenticodeVerifier.VerifyPinned(path,pins,out _);
    }
}
