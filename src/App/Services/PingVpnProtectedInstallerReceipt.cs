/*
 * Opens a protected install lease and checks a JSON receipt against the files actually present,
 * then exposes the verified package metadata. TryOpenReceipt is the only path that builds an
 * instance: it opens the lease, confirms the parent assembly identity, parses the receipt with
 * ParseMetadata, hash-checks the fixed images for the requested role, and hash-checks the MSIX.
 * The lease then belongs to the receipt until Dispose. Current() gates role lookups and the
 * owner-beta binding, so a disposed receipt or a stale lease stops answering.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace PhoenixGuardian.App.Services;

internal sealed class PingVpnProtectedInstallerReceipt : IDisposable
{
    internal const string RelativeReceiptPath = "PingPlatform/companion-install.json";
    internal const string ProductPackage = "PhoenixGuardian.VpnCompanion";
    internal const string ProductPublisher = "CN=Belmedor SIA, O=Belmedor SIA, L=Riga, C=LV";
    internal const string OwnerBetaFamily = "PhoenixGuardian.VpnCompanion_epra1rgwa5qr2";
    internal const string OwnerBetaVersion = "1.17.18.0";
    internal const long OwnerBetaExpiresUnix = 1795958962;
    internal static bool OwnerBetaAuthorized => false;
    private readonly InstallSecurity.ProtectedReadLease _lease;
    private readonly Metadata _metadata;
    /// <summary>
    /// Disposal flag, 0 while live and 1 after Dispose; it is read with Volatile and set with
    /// Interlocked so concurrent callers agree.
    /// </summary>
    private int _disposed;
    private PingVpnProtectedInstallerReceipt(InstallSecurity.ProtectedReadLease lease, Metadata metadata)
    { _lease = lease; _metadata = metadata; }
    internal string PackageName => _metadata.PackageName;
    internal string Publisher => _metadata.Publisher;
    internal string FamilyName => _metadata.FamilyName;
    internal Version Version => _metadata.Version;
    /// <summary>
    /// The receipt stores forward-slash paths; they are converted to the platform separator before
    /// joining with the lease root.
    /// </summary>
    internal string CandidatePath => Path.Combine(_lease.RootPath,
        _metadata.MsixRelativePath.Replace('/', Path.DirectorySeparatorChar));
    internal string MsixSha256 => _metadata.MsixSha256;
    internal string InstallRoot => _lease.RootPath;
    /// <summary>
    /// Version.ToString(4) cannot throw here because ParseMetadata only accepts versions written
    /// with exactly four components.
    /// </summary>
    internal bool OwnerBetaIdentity =>
        FamilyName == OwnerBetaFamily && Version.ToString(4) == OwnerBetaVersion;
    /// <summary>
    /// Current() is evaluated last, so a disposed receipt or stale lease never reports a bound
    /// artifact.
    /// </summary>
    internal bool OwnerBetaArtifactBound =>
        OwnerBetaAuthorized && OwnerBetaIdentity && Current();
    internal bool TryGetRole(string compiledRole, out RoleFile? role)
    {
        role = null;
        // A role lookup after Dispose, or once the lease is no longer current, returns false with
        // role left null.
        return Current() && _metadata.Roles.TryGetValue(compiledRole, out role);
    }
    /// <summary>
    /// Defaults to the App role, which skips the helper image checks.
    /// </summary>
    internal static bool TryBorrowCurrentInstallation(out PingVpnProtectedInstallerReceipt? receipt)
        => TryBorrowCurrentInstallation(InstallSecurity.ProtectedInstallRole.App, out receipt);
    internal static bool TryBorrowCurrentInstallation(
        out PingVpnProtectedInstallerReceipt? receipt,
        out ReadinessStage stage)
        => TryOpenReceipt(() => InstallSecurity.ProtectedReadLease.OpenCurrentInstallation(
            InstallSecurity.ProtectedInstallRole.App, 96), InstallSecurity.ProtectedInstallRole.App,
            out receipt, out stage);
    internal static bool TryBorrowCurrentInstallation(
        InstallSecurity.ProtectedInstallRole role,
        out PingVpnProtectedInstallerReceipt? receipt)
        => TryOpenReceipt(() => InstallSecurity.ProtectedReadLease.OpenCurrentInstallation(
            role, 96), role, out receipt);
    private static bool TryOpenReceipt(
        Func<InstallSecurity.ProtectedReadLease> open,
        InstallSecurity.ProtectedInstallRole role,
        out PingVpnProtectedInstallerReceipt? receipt)
        => TryOpenReceipt(open, role, out receipt, out _);
    private static bool TryOpenReceipt(
        Func<InstallSecurity.ProtectedReadLease> open,
        InstallSecurity.ProtectedInstallRole role,
        out PingVpnProtectedInstallerReceipt? receipt,
        out ReadinessStage stage)
    {
        receipt = null;
        // Stage advances before each step, so on failure it names the step that threw; it only
        // reaches Complete on success.
        stage = ReadinessStage.CustodyOpen;
        InstallSecurity.ProtectedReadLease? lease = null;
        try
        {
            lease = open();
            stage = ReadinessStage.ReceiptOpen;
            lease.OpenFile(RelativeReceiptPath, 16_384L);
            stage = ReadinessStage.ParentIdentity;
            var parent = lease.ReadAssembly("PhoenixGuardian.dll");
            // Rejects a parent DLL whose assembly name differs; its version becomes the version
            // the receipt must declare.
            if (parent.Name != "PhoenixGuardian") throw Invalid();
            stage = ReadinessStage.ReceiptMetadata;
            var metadata = ParseMetadata(lease.ReadFile(RelativeReceiptPath, 16_384), parent.Version);
            // Requires the receipt to list the role at exactly the fixed path, then requires the
            // file's hash to equal the recorded hash. A role that is listed under another path
            // fails even if that file's hash would match.
            void RequireImage(string name, string fixedPath)
            {
                if (!metadata.Roles.TryGetValue(name, out var expected) ||
                    expected.RelativePath != fixedPath)
                    throw Invalid();
                lease.OpenFile(fixedPath, 134_217_728L);
                if (lease.HashFile(fixedPath, 134_217_728L) != expected.Sha256) throw Invalid();
            }
            stage = ReadinessStage.ParentExe;
            RequireImage("parent_exe", "PhoenixGuardian.exe");
            stage = ReadinessStage.ParentDll;
            RequireImage("parent_dll", "PhoenixGuardian.dll");
            // Helper images are checked only for the Helper role; an App lease accepts receipts
            // whose helper entries are never hashed.
            if (role == InstallSecurity.ProtectedInstallRole.Helper)
            {
                stage = ReadinessStage.HelperExe;
                RequireImage("helper_exe", "NetworkHelper/PhoenixGuardian.NetworkHelper.exe");
                stage = ReadinessStage.HelperDll;
                RequireImage("helper_dll", "NetworkHelper/PhoenixGuardian.NetworkHelper.dll");
            }
            stage = ReadinessStage.MsixHash;
            lease.OpenFile(metadata.MsixRelativePath, 134_217_728L);
            // Lease currency is rechecked after all hashing, so a lease that went stale mid-check
            // is rejected.
            if (lease.HashFile(metadata.MsixRelativePath, 134_217_728L) != metadata.MsixSha256 ||
                !lease.Current()) throw Invalid();
            receipt = new PingVpnProtectedInstallerReceipt(lease, metadata);
            // Ownership moves to the receipt; clearing the local stops the finally block from
            // disposing the lease the receipt now holds.
            lease = null;
            stage = ReadinessStage.Complete;
            return true;
        }
        catch { return false; }
        finally { lease?.Dispose(); }
    }
    /// <summary>
    /// Both conditions are required: the local flag covers Dispose, the lease covers external
    /// invalidation.
    /// </summary>
    internal bool Current() => Volatile.Read(ref _disposed) == 0 && _lease.Current();
    public void Dispose()
    {
        // Only the first caller sees 0 from the exchange, so the lease is disposed once even under
        // repeated or concurrent Dispose.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _lease.Dispose();
    }
    internal static Metadata ParseMetadata(ReadOnlySpan<byte> bytes, Version expectedParentVersion)
    {
        // Revision < 0 means the expected version has fewer than four components, which could
        // never equal a four-part receipt version.
        if (bytes.Length is < 1 or > 16_384 || expectedParentVersion.Revision < 0 ||
            expectedParentVersion == new Version(0, 0, 0, 0)) throw Invalid();
        // MaxDepth 6 bounds nesting; the expected shape only needs root, roles and a role object.
        using var document = JsonDocument.Parse(bytes.ToArray(),
            new JsonDocumentOptions { MaxDepth = 6 });
        var root = document.RootElement;
        RequireFields(root, "schema", "package_name", "publisher", "family_name",
            "package_version", "msix_relative_path", "msix_sha256", "roles");
        // A JSON null value yields a null string and is rejected; a non-string value makes
        // GetString throw, which also fails parsing.
        String Text(string key) => root.GetProperty(key).GetString() ?? throw Invalid();
        if (root.GetProperty("schema").GetInt32() != 1) throw Invalid();
        var package = Text("package_name");
        var publisher = Text("publisher");
        var familyName = Text("family_name");
        var versionText = Text("package_version");
        var msix = Text("msix_relative_path");
        var msixHash = Text("msix_sha256");
        if (package != ProductPackage || publisher != ProductPublisher ||
            !familyName.StartsWith(package + "_", StringComparison.Ordinal) ||
            familyName.Length != package.Length + 14 ||
            !familyName[(package.Length + 1)..]
                .All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)) ||
            !Version.TryParse(versionText, out Version? version) || version.ToString(4) != versionText ||
            version != expectedParentVersion ||
            !InstallSecurity.CanonicalProtectedRelative(msix) ||
            !msix.StartsWith("PingPlatform/", StringComparison.Ordinal) ||
            !msix.EndsWith(".msix", StringComparison.Ordinal) || !Hex(msixHash))
            throw Invalid();
        // Ordinal keys match the exact role names used by RequireImage and TryGetRole.
        var roles = new Dictionary<string, RoleFile>(StringComparer.Ordinal);
        var roleElement = root.GetProperty("roles");
        if (roleElement.ValueKind != JsonValueKind.Object) throw Invalid();
        foreach (var property in roleElement.EnumerateObject())
        {
            // At most ten entries, each from the fixed name list; TryAdd below also rejects a
            // repeated name.
            if (roles.Count >= 10 || property.Name is not ("parent_exe" or "parent_dll" or
                "helper_exe" or "helper_dll" or "native_exe" or "native_dll" or
                "carrier_exe" or "carrier_dll" or "management_exe" or "management_dll"))
                throw Invalid();
            // Each role object must hold exactly relative_path and sha256, with no extra or
            // repeated keys.
            RequireFields(property.Value, "relative_path", "sha256");
            var relative = property.Value.GetProperty("relative_path").GetString() ??
                throw Invalid();
            var sha = property.Value.GetProperty("sha256").GetString() ?? throw Invalid();
            if (!InstallSecurity.CanonicalProtectedRelative(relative) || !Hex(sha) ||
                !roles.TryAdd(property.Name, new RoleFile(relative, sha))) throw Invalid();
        }
        return new Metadata(package, publisher, familyName, version, msix, msixHash,
            new ReadOnlyDictionary<string, RoleFile>(roles));
    }
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digits fail.
    /// </summary>
    private static bool Hex(string value) => value.Length == 64 &&
        value.All(static c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
    private static void RequireFields(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // EnumerateObject yields duplicate JSON keys separately, so the seen set rejects a repeat
        // as well as unknown names.
        foreach (var property in value.EnumerateObject())
            if (!fields.Contains(property.Name, StringComparer.Ordinal) ||
                !seen.Add(property.Name)) throw Invalid();
        // With no unknowns or repeats, an equal count proves every required field is present.
        if (seen.Count != fields.Length) throw Invalid();
    }
    private static InvalidDataException Invalid() =>
        new("protected_companion_receipt_invalid");
    internal sealed record RoleFile(string RelativePath, string Sha256);
    internal sealed record Metadata(string PackageName, string Publisher, string FamilyName,
        Version Version, string MsixRelativePath, string MsixSha256,
        IReadOnlyDictionary<string, RoleFile> Roles);
    /// <summary>
    /// Members follow the order in which TryOpenReceipt performs its checks.
    /// </summary>
    internal enum ReadinessStage
    {
        Unavailable,
        CustodyOpen,
        ReceiptOpen,
        ParentIdentity,
        ReceiptMetadata,
        ParentExe,
        ParentDll,
        HelperExe,
        HelperDll,
        MsixHash,
        Complete
    }
}
