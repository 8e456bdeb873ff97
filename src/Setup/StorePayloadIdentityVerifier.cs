using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace PhoenixGuardian.Setup;

/// <summary>Checks the payload archive's paths and assembly identities and rejects unreviewed VPN payloads.</summary>
public static class StorePayloadIdentityVerifier
{
    public static void Verify(Stream payloadZip, string storeEdition, Version setupVersion)
    {
        if (storeEdition is not ("" or "pcmod")) throw new InvalidDataException("Unsupported store payload identity.");
        using var archive = new ZipArchive(payloadZip, ZipArchiveMode.Read, leaveOpen: true);
        // The VPN check runs on raw entry names before path normalization, so approved entries
        // must match their exact stored names.
        RejectUnreviewedVpnPayload(archive);
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var path = entry.FullName.Replace('\\', '/');
            // Rejected paths are rooted, carry a drive or stream colon, or contain dot segments;
            // the case-insensitive dictionary also rejects names that differ only in case or slash
            // direction.
            if (path.StartsWith('/') || path.Contains(':') || path.Split('/').Any(part => part is "." or "..") || !entries.TryAdd(path, entry))
                throw new InvalidDataException("Unsafe or duplicate store payload path.");
        }
        foreach (var path in new[] { "PhoenixGuardian.dll", "NetworkHelper/PhoenixGuardian.NetworkHelper.dll" })
        {
            if (!entries.TryGetValue(path, out var entry) || entry.Length <= 0 || entry.Length > 128L * 1024 * 1024)
                throw new InvalidDataException("Missing or oversized store assembly: " + path);
            using var source = entry.Open();
            using var image = new MemoryStream();
            source.CopyTo(image);
            image.Position = 0;
            using var reader = new PEReader(image);
            if (!reader.HasMetadata) throw new InvalidDataException("Managed store assembly metadata is missing.");
            var metadata = reader.GetMetadataReader();
            var assembly = metadata.GetAssemblyDefinition();
            // Only the main assembly's version is tied to the setup version, and only for the
            // "pcmod" edition.
            if (metadata.GetString(assembly.Name) != Path.GetFileNameWithoutExtension(path) || (storeEdition == "pcmod" && path == "PhoenixGuardian.dll" && assembly.Version != setupVersion))
                throw new InvalidDataException("Store assembly name or version does not match Setup.");
            var editions = new List<string>(); var releases = new List<string>(); var stores = new List<string>();
            foreach (var handle in assembly.GetCustomAttributes())
            {
                var attribute = metadata.GetCustomAttribute(handle);
                // Only constructors referenced from another assembly are considered, which is how
                // AssemblyMetadataAttribute appears in a compiled library.
                if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
                var constructor = metadata.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                if (constructor.Parent.Kind != HandleKind.TypeReference) continue;
                var type = metadata.GetTypeReference((TypeReferenceHandle)constructor.Parent);
                if (metadata.GetString(type.Namespace) != "System.Reflection" || metadata.GetString(type.Name) != "AssemblyMetadataAttribute") continue;
                var blob = metadata.GetBlobReader(attribute.Value);
                // A custom attribute blob always begins with the prolog 0x0001; anything else
                // means the blob is malformed.
                if (blob.ReadUInt16() != 1) throw new InvalidDataException("Invalid store assembly metadata.");
                var key = blob.ReadSerializedString();
                var value = blob.ReadSerializedString();
                if (key == "GuardianEdition") editions.Add(value);
                if (key == "GuardianReleaseVersion") releases.Add(value);
                if (key == "GuardianStoreEdition") stores.Add(value);
            }
            // An absent store marker counts as the empty edition, so the default edition requires
            // no marker while "pcmod" requires exactly one, plus exactly one "iran" edition
            // marker.
            if (stores.Count > 1 || (stores.SingleOrDefault() ?? "") != storeEdition || (storeEdition == "pcmod" && (editions.Count != 1 || editions[0] != "iran" || stores.Count != 1)))
                throw new InvalidDataException("Payload store SKU does not match Setup: " + path);
            if (storeEdition == "pcmod" && (releases.Count != 1 || releases[0] != setupVersion.ToString(3)))
                throw new InvalidDataException("Payload store release does not match Setup: " + path);
        }
    }

    internal static void RejectUnreviewedVpnPayload(ZipArchive payload)
    {
        static InvalidDataException Unreviewed() => new("Game-only VPN payload is not approved for release. Keep the native lab out of the application installer.");
        var approved = VpnCompanionPayloadVerifier.ApprovedEntries(payload);
        foreach (var entry in payload.Entries)
        {
            // Approval is matched on the raw FullName, and it skips every later check, including
            // nested package inspection.
            if (approved.Contains(entry.FullName)) continue;
            var path = entry.FullName.Replace('\\', '/');
            var leaf = path.Split('/').Last();
            if (path.StartsWith("PingPlatform/", StringComparison.OrdinalIgnoreCase) || leaf.StartsWith("PGVpn", StringComparison.OrdinalIgnoreCase) ||
                leaf.Equals("PgVpnLab.dll", StringComparison.OrdinalIgnoreCase) || leaf.Equals("PgVpnHost.exe", StringComparison.OrdinalIgnoreCase))
                throw Unreviewed();
            var extension = Path.GetExtension(leaf);
            // Bundles are rejected outright rather than opened, so only single .msix or .appx
            // packages are inspected.
            if (extension.Equals(".msixbundle", StringComparison.OrdinalIgnoreCase) || extension.Equals(".appxbundle", StringComparison.OrdinalIgnoreCase))
                throw Unreviewed();
            if (!extension.Equals(".msix", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".appx", StringComparison.OrdinalIgnoreCase))
                continue;
            if (entry.Length <= 0 || entry.Length > 64L * 1024 * 1024) throw Unreviewed();
            using var nested = new MemoryStream();
            using (var source = entry.Open())
            {
                var chunk = new byte[8192];
                int count;
                while ((count = source.Read(chunk, 0, chunk.Length)) != 0)
                {
                    // Counting real bytes read caps the copy at 64 MiB even when the
                    // header-declared length is small.
                    if (nested.Length + count > 64L * 1024 * 1024) throw Unreviewed();
                    nested.Write(chunk, 0, count);
                }
            }
            nested.Position = 0;
            // The nested package is parsed only after its decompressed size is capped at 64 MiB,
            // because a declared entry Length can disagree with what the stream actually yields.
            using var package = new ZipArchive(nested, ZipArchiveMode.Read);
            var manifests = package.Entries.Where(e => e.FullName.Equals("AppxManifest.xml", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Exactly one root-level manifest of up to 64 KiB is required; a missing or duplicated
            // manifest is treated as unreviewed.
            if (manifests.Length != 1 || manifests[0].Length <= 0 || manifests[0].Length > 64L * 1024) throw Unreviewed();
            using var manifest = manifests[0].Open();
            // DTDs and external resolution are off and the document is capped at 64K characters,
            // so a manifest cannot expand entities or pull in outside content.
            using var xml = XmlReader.Create(manifest, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64 * 1024 });
            var document = XDocument.Load(xml);
            XNamespace ns = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
            XNamespace rescap = "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities";
            if (document.Root?.Name != ns + "Package" ||
                document.Descendants(rescap + "Capability").Any(c => (string?)c.Attribute("Name") == "networkingVpnProvider") ||
                document.Descendants(ns + "Identity").Any(i => ((string?)i.Attribute("Name") ?? "").Contains("VpnPlatformLab", StringComparison.OrdinalIgnoreCase)))
                throw Unreviewed();
        }
    }
}
