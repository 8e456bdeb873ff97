/*
 * Decides which PingPlatform entries of a setup ZIP payload may be installed, by checking the
 * payload against its companion receipt and an embedded manifest template. ApprovedEntries first
 * requires a well-formed reviewed digest and at least one PingPlatform/ entry, then runs
 * InspectLayout and compares the MSIX hash with that digest. InspectLayout indexes the outer ZIP,
 * parses the receipt using the parent assembly's version, and hashes the outer role files. It then
 * opens the MSIX in memory as a second ZIP and checks its manifest, XML parts, role binaries and
 * required assets. Every failed check throws the same InvalidDataException from Invalid.
 */
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup;

internal static class VpnCompanionPayloadVerifier
{
    internal const string MsixPath = "PingPlatform/PhoenixGuardian.VpnCompanion.msix";

    private const string TemplateResource = "PhoenixGuardian.Setup.VpnCompanionProductManifest";

    /// <summary>
    /// Approval is only possible when this is 64 lowercase hex characters that are not all zeros,
    /// as Digest requires.
    /// </summary>
    private static string ReviewedMsixSha256 => string.Empty;

    /// <summary>
    /// Role keys and relative paths that the receipt must list exactly; parent_ and helper_ roles
    /// are read from the outer payload, all others from inside the MSIX.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Roles = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["parent_exe"] = "PhoenixGuardian.exe",
        ["parent_dll"] = "PhoenixGuardian.dll",
        ["helper_exe"] = "NetworkHelper/PhoenixGuardian.NetworkHelper.exe",
        ["helper_dll"] = "NetworkHelper/PhoenixGuardian.NetworkHelper.dll",
        ["carrier_exe"] = "PhoenixGuardian.PingCarrier.exe",
        ["management_exe"] = "PhoenixGuardian.VpnManagementHost.exe",
        ["management_dll"] = "PhoenixGuardian.VpnManagementHost.dll",
        ["native_exe"] = "PhoenixGuardian.VpnNativeHost.exe",
        ["native_dll"] = "PhoenixGuardian.VpnNative.dll"
    };
    internal static ISet<string> ApprovedEntries(ZipArchive payload)
    {
        // A malformed reviewed digest approves nothing, and the payload is not inspected at all.
        if (!Digest(ReviewedMsixSha256)) return new HashSet<string>(StringComparer.Ordinal);
        if (!payload.Entries.Any(e => e.FullName.StartsWith("PingPlatform/", StringComparison.OrdinalIgnoreCase)))
            return new HashSet<string>(StringComparer.Ordinal);
        Layout layout = InspectLayout(payload);
        // Ordinal comparison works because Hash emits lowercase hex and Digest only accepts
        // lowercase.
        if (layout.PackageSha256 != ReviewedMsixSha256) throw Invalid();
        HashSet<string> approved = new(StringComparer.Ordinal) { layout.ReceiptPath, layout.PackagePath };
        // The bare directory entry is approved only when it exists as a zero-length entry, so it
        // does not block the payload.
        if (layout.ExplicitDirectory) approved.Add("PingPlatform/");
        return approved;
    }

    internal static Layout InspectLayout(ZipArchive payload)
    {
        // Outer payload limits are 8192 entries and 1 GiB of declared uncompressed size in total.
        Dictionary<string, ZipArchiveEntry> files = Index(payload, 8192, 1_073_741_824L);
        Version parentVersion = Managed(Read(Find(files, "PhoenixGuardian.dll"), 128 * 1024 * 1024), "PhoenixGuardian");
        // The receipt is capped at 16 KiB and parsed against the version taken from the parent
        // DLL's assembly metadata.
        PingVpnProtectedInstallerReceipt.Metadata receipt = PingVpnProtectedInstallerReceipt.ParseMetadata(Read(Find(files, "PingPlatform/companion-install.json"), 16 * 1024), parentVersion);
        // The count check together with the loop below means the receipt lists exactly these role
        // keys, each with the expected path.
        if (receipt.MsixRelativePath != MsixPath || receipt.Roles.Count != Roles.Count) throw Invalid();
        foreach (KeyValuePair<string, string> role in Roles)
            if (!receipt.Roles.TryGetValue(role.Key, out PingVpnProtectedInstallerReceipt.RoleFile? expected) || expected.RelativePath != role.Value) throw Invalid();
        foreach (KeyValuePair<string, string> role in Roles.Where(r => r.Key.StartsWith("parent_", StringComparison.Ordinal) || r.Key.StartsWith("helper_", StringComparison.Ordinal)))
        {
            byte[] bytes = Read(Find(files, role.Value), 128 * 1024 * 1024);
            if (Hash(bytes) != receipt.Roles[role.Key].Sha256) throw Invalid();
            // parent_dll and helper_dll must carry the expected assembly names, while the two
            // executables only need to be AMD64 PE images.
            if (role.Key == "parent_dll") Managed(bytes, "PhoenixGuardian");
            else if (role.Key == "helper_dll") Managed(bytes, "PhoenixGuardian.NetworkHelper");
            else Pe(bytes, true);
        }
        foreach (ZipArchiveEntry entry in payload.Entries)
        {
            bool prefixed = entry.FullName.StartsWith("PingPlatform/", StringComparison.OrdinalIgnoreCase);
            // The prefix test ignores case, but the allowed names match exactly, so an entry such
            // as "pingplatform/x" is rejected too.
            if (prefixed && entry.FullName is not (MsixPath or "PingPlatform/companion-install.json" or "PingPlatform/")) throw Invalid();
        }
        byte[] packageBytes = Read(Find(files, MsixPath), 128 * 1024 * 1024);
        if (Hash(packageBytes) != receipt.MsixSha256) throw Invalid();
        using MemoryStream stream = new(packageBytes, writable: false);
        using ZipArchive package = new(stream, ZipArchiveMode.Read);
        // Package limits are tighter than the outer payload's: 4096 entries and 512 MiB in total.
        Dictionary<string, ZipArchiveEntry> packageFiles = Index(package, 4096, 512L * 1024 * 1024);
        ValidateManifest(Read(Find(packageFiles, "AppxManifest.xml"), 128 * 1024), receipt);
        // The signature is only checked to be present, non-empty, at most 1 MiB and fully
        // readable; its content is not parsed here.
        Read(Find(packageFiles, "AppxSignature.p7x"), 1024 * 1024);
        Xml(Read(Find(packageFiles, "AppxBlockMap.xml"), 4 * 1024 * 1024), 4 * 1024 * 1024);
        Xml(Read(Find(packageFiles, "[Content_Types].xml"), 1024 * 1024), 1024 * 1024);
        foreach (string path in packageFiles.Keys)
        {
            string name = path.Split('/').Last();
            // Only the last path segment is tested for the markers, and a receipt copy inside the
            // package is also refused.
            if (name.Contains("PGVpn", StringComparison.OrdinalIgnoreCase) || name.Contains("VpnLab", StringComparison.OrdinalIgnoreCase) || name.Contains("VpnPlatformLab", StringComparison.OrdinalIgnoreCase) || path == "PingPlatform/companion-install.json") throw Invalid();
        }
        foreach (KeyValuePair<string, string> role in Roles.Where(r => !r.Key.StartsWith("parent_", StringComparison.Ordinal) && !r.Key.StartsWith("helper_", StringComparison.Ordinal)))
        {
            byte[] bytes = Read(Find(packageFiles, role.Value), 128 * 1024 * 1024);
            // Binaries from the package must match their receipt hash and contain no lab marker
            // string in either text encoding.
            if (Hash(bytes) != receipt.Roles[role.Key].Sha256 || LabMarker(bytes)) throw Invalid();
            if (role.Key == "management_dll") Managed(bytes, "PhoenixGuardian.VpnManagementHost");
            else Pe(bytes, true);
        }
        foreach (string required in new[] { "PhoenixGuardian.VpnManagementHost.deps.json", "PhoenixGuardian.VpnManagementHost.runtimeconfig.json", "Assets/StoreLogo.png", "Assets/Square150x150Logo.png", "Assets/Square44x44Logo.png" })
            if (Find(packageFiles, required).Length is <= 0 or > 16L*1024*1024) throw Invalid();
        return new("PingPlatform/companion-install.json", MsixPath, receipt.MsixSha256, payload.Entries.Any(e => e.FullName == "PingPlatform/" && e.Length == 0));
    }

    /// <summary>
    /// Builds a case-insensitive map of file entries while enforcing entry count, per-entry and
    /// total size, unique names and canonical paths.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> Index(ZipArchive archive, int count, long maximum)
    {
        if (archive.Entries.Count > count) throw Invalid();
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ZipArchiveEntry> files = new(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            bool directory = entry.FullName.EndsWith('/');
            string normalized = directory ? entry.FullName[..^1] : entry.FullName;
            // Rejects case-insensitive duplicates, entries over 128 MiB, entries whose Unix mode
            // marks a symbolic link, and entries with the reparse-point attribute.
            if (!InstallSecurity.CanonicalProtectedRelative(normalized) || !names.Add(normalized) || entry.Length < 0 || entry.Length > 128L*1024*1024 || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw Invalid();
            // checked turns a long overflow of the running total into an exception instead of a
            // wrap-around.
            total = checked(total + entry.Length);
            if (total > maximum || directory && entry.Length != 0) throw Invalid();
            if (!directory) files.Add(normalized, entry);
        }
        // No file may share a name with a parent segment of another path; with a file "a" and an
        // entry "a/b", the prefix "a" is found and the payload is rejected.
        foreach (string path in names)
        {
            int index = path.IndexOf('/');
            while (index >= 0)
            {
                if (files.ContainsKey(path[..index])) throw Invalid();
                index = path.IndexOf('/', index + 1);
            }
        }
        return files;
    }

    private static ZipArchiveEntry Find(Dictionary<string, ZipArchiveEntry> files, string path)
    {
        // The lookup ignores case, but the stored name must match exactly; "phoenixguardian.dll"
        // would be found by the lookup and then rejected.
        if (!files.TryGetValue(path, out ZipArchiveEntry? entry) || entry.FullName != path) throw Invalid();
        return entry;
    }

    private static byte[] Read(ZipArchiveEntry entry, int maximum)
    {
        // Declared length is checked up front and again after decompression, so a wrong header
        // length or an inflated stream past the cap both fail.
        if (entry.Length <= 0 || entry.Length > maximum) throw Invalid();
        using Stream input = entry.Open();
        using MemoryStream output = new();
        byte[] buffer = new byte[16 * 1024];
        int n;
        while ((n = input.Read(buffer)) != 0)
        {
            if (output.Length + n > maximum) throw Invalid();
            output.Write(buffer, 0, n);
        }
        if (output.Length != entry.Length) throw Invalid();
        return output.ToArray();
    }

    /// <summary>
    /// Requires CLI metadata whose assembly name matches exactly, and returns that assembly's
    /// version.
    /// </summary>
    private static Version Managed(byte[] bytes, string name)
    {
        using PEReader pe = new(new MemoryStream(bytes, writable: false));
        if (!pe.HasMetadata) throw Invalid();
        MetadataReader metadata = pe.GetMetadataReader();
        AssemblyDefinition assembly = metadata.GetAssemblyDefinition();
        if (metadata.GetString(assembly.Name) != name) throw Invalid();
        return assembly.Version;
    }

    /// <summary>
    /// Only a PE header is required; with x64 set, the COFF machine must also be AMD64.
    /// </summary>
    private static void Pe(byte[] bytes, bool x64)
    {
        using PEReader pe = new(new MemoryStream(bytes, writable: false));
        if (pe.PEHeaders.PEHeader is null || (x64 && pe.PEHeaders.CoffHeader.Machine != Machine.Amd64)) throw Invalid();
    }

    private static bool LabMarker(byte[] bytes)
    {
        foreach (string value in new[] { "PGVpnLab", "PhoenixGuardian.VpnLab", "PhoenixGuardian.VpnPlatformLab", "PGVpnOwnerRun" })
            if (bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes(value)) >= 0 || bytes.AsSpan().IndexOf(Encoding.Unicode.GetBytes(value)) >= 0) return true;
        return false;
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Accepts only 64 lowercase hex characters that are not all zeros; uppercase hex fails.
    /// </summary>
    private static bool Digest(string value) => value.Length == 64 && value.Any(c => c != '0') && value.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');

    private static XDocument Xml(byte[] bytes, long maximum)
    {
        using MemoryStream stream = new(bytes, writable: false);
        // DTDs are prohibited, external resolution is disabled and document size is capped in
        // characters.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maximum };
        using XmlReader reader = XmlReader.Create(stream, settings);
        XDocument document = XDocument.Load(reader);
        // A declaration is optional but, if present, must state version 1.0; any processing
        // instruction rejects the document.
        if (document.Declaration?.Version is not null and not "1.0" || document.DescendantNodes().Any(n => n is XProcessingInstruction)) throw Invalid();
        return document;
    }

    private static void ValidateManifest(byte[] bytes, PingVpnProtectedInstallerReceipt.Metadata metadata)
    {
        using Stream template = typeof(VpnCompanionPayloadVerifier).Assembly.GetManifestResourceStream(TemplateResource) ?? throw Invalid();
        using MemoryStream expectedBytes = new();
        template.CopyTo(expectedBytes);
        // The template is copied in full before its size is checked, then parsed under the same
        // 128 KiB cap as the package manifest.
        if (expectedBytes.Length > 128 * 1024) throw Invalid();
        XDocument expected = Xml(expectedBytes.ToArray(), 128 * 1024);
        XNamespace ns = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
        XNamespace uap = "http://schemas.microsoft.com/appx/manifest/uap/windows10/4";
        XElement identity = expected.Root?.Element(ns + "Identity") ?? throw Invalid();
        // The template's Identity values and every uap Rule PackageFamilyName are taken from the
        // receipt, so the packaged manifest must carry exactly those values.
        identity.SetAttributeValue("Name", metadata.PackageName);
        identity.SetAttributeValue("Publisher", metadata.Publisher);
        identity.SetAttributeValue("Version", metadata.Version.ToString(4));
        foreach (XElement element in expected.Descendants(uap + "Rule")) element.SetAttributeValue("PackageFamilyName", metadata.FamilyName);
        XDocument actual = Xml(bytes, 128 * 1024);
        if (actual.Root == null || expected.Root == null || !Same(actual.Root, expected.Root)) throw Invalid();
    }

    /// <summary>
    /// Compares elements structurally: attributes sorted by full name, ignoring namespace
    /// declarations; trimmed concatenated direct text; and child elements recursively in document
    /// order. Comments and other node kinds are ignored.
    /// </summary>
    private static bool Same(XElement actual, XElement expected)
    {
        if (actual.Name != expected.Name) return false;
        XAttribute[] left = actual.Attributes().Where(x => !x.IsNamespaceDeclaration).OrderBy(x => x.Name.ToString(), StringComparer.Ordinal).ToArray();
        XAttribute[] right = expected.Attributes().Where(x => !x.IsNamespaceDeclaration).OrderBy(x => x.Name.ToString(), StringComparer.Ordinal).ToArray();
        return left.Length == right.Length && left.Zip(right).All(x => x.First.Name == x.Second.Name && x.First.Value == x.Second.Value)
            && string.Concat(actual.Nodes().OfType<XText>().Select(x => x.Value)).Trim() == string.Concat(expected.Nodes().OfType<XText>().Select(x => x.Value)).Trim()
            && actual.Elements().ToArray() is XElement[] a && expected.Elements().ToArray() is XElement[] b && a.Length == b.Length && a.Zip(b).All(x => Same(x.First, x.Second));
    }

    /// <summary>
    /// All checks share one fixed message, so failures cannot be told apart by their text.
    /// </summary>
    private static InvalidDataException Invalid() => new("companion_payload_not_reviewed");

    /// <summary>
    /// ExplicitDirectory tells ApprovedEntries whether a zero-length "PingPlatform/" entry also
    /// needs approval.
    /// </summary>
    internal sealed record Layout(string ReceiptPath, string PackagePath, string PackageSha256, bool ExplicitDirectory);
}
