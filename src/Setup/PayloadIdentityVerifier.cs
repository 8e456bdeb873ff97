/*
 * Opens a payload zip, indexes its entries by normalised path, and rejects unsafe or duplicate
 * names. It then reads the metadata of the main runtime assembly and the network helper assembly
 * without loading them. Each must carry its expected name and exactly one edition and one release
 * attribute matching Setup. For a global payload with trust required, both must also hold one
 * agreeing update and licence key. Any mismatch throws InvalidDataException.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.IO.Compression;

namespace PhoenixGuardian.Setup;

/// <summary>
/// Verifies that a packaged runtime identifies itself as the regional build being installed.
/// Its assembly version must also equal Setup's release. Assembly attributes are build metadata,
/// not a cross-edition tamper defence, but a copied or stale runtime must not be accepted.
/// </summary>
public static class PayloadIdentityVerifier
{
    public static void Verify(Stream payloadZip, string edition, Version setupVersion,
        bool requireTrust = true)
    {
        if (edition != "iran" && edition != "global")
            throw new InvalidDataException("A regional payload requires an explicit edition.");
        // leaveOpen keeps the caller's stream usable after the archive is disposed.
        using var archive = new ZipArchive(payloadZip, ZipArchiveMode.Read, leaveOpen: true);
        // Backslashes become slashes and keys compare case-insensitively, so "A\x.dll" and
        // "a/X.dll" collide and are rejected as duplicates.
        var entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in archive.Entries){
            string path=entry.FullName.Replace('\\','/');
            // Rejects rooted paths, any path containing a colon, and "." or ".." segments.
            if(path.StartsWith('/')||path.Contains(':')||path.Split('/').Any(p=>p=="."||p==".."))
                throw new InvalidDataException("Unsafe or duplicate payload path.");
            if(!entries.TryAdd(path,entry))throw new InvalidDataException("Unsafe or duplicate payload path.");
        }
        // Every packaged runtime must name the same edition; both assemblies
        // are verified before the caller replaces the target.
        string? updateKey=null,licenceKey=null;
        foreach(string name in new[]{
            "PhoenixGuardian.dll","NetworkHelper/PhoenixGuardian.NetworkHelper.dll"}){
            // Length is the uncompressed size; an empty entry or one over 128 MiB fails before
            // anything is read into memory.
            if(!entries.TryGetValue(name,out var entry)||
               entry.Length is <=0 or >128*1024*1024)
                throw new InvalidDataException($"Missing or oversized regional assembly: {name}");
            using var source=entry.Open();
            using var buffer=new MemoryStream();
            // PEReader needs a seekable stream, so the entry is buffered and rewound.
            source.CopyTo(buffer);
            buffer.Position=0;
            using var image=new PEReader(buffer);
            if(!image.HasMetadata)throw new InvalidDataException("Managed assembly metadata is missing.");
            var reader=image.GetMetadataReader();
            var assembly=reader.GetAssemblyDefinition();
            string expectedName=Path.GetFileNameWithoutExtension(name);
            if(reader.GetString(assembly.Name)!=expectedName||
                (name=="PhoenixGuardian.dll"&&assembly.Version!=setupVersion)||
                setupVersion<new Version(1,16,0,0))
                throw new InvalidDataException("Regional assembly name or version does not match Setup.");
            var editions=new List<string>();
            var releases=new List<string>();
            var updates=new List<string>();
            var licences=new List<string>();
            foreach(var attributeHandle in assembly.GetCustomAttributes()){
                var attribute=reader.GetCustomAttribute(attributeHandle);
                // Attributes whose constructor is defined in the assembly itself are skipped;
                // AssemblyMetadataAttribute comes from another assembly, so its constructor is a
                // member reference.
                if(attribute.Constructor.Kind!=HandleKind.MemberReference)continue;
                var ctor=reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                if(ctor.Parent.Kind!=HandleKind.TypeReference)continue;
                var type=reader.GetTypeReference((TypeReferenceHandle)ctor.Parent);
                if(reader.GetString(type.Namespace)!="System.Reflection"||
                    reader.GetString(type.Name)!="AssemblyMetadataAttribute")continue;
                var blob=reader.GetBlobReader(attribute.Value);
                // A custom-attribute value blob starts with prolog 1, followed here by the two
                // string constructor arguments, key then value.
                if(blob.ReadUInt16()!=1)throw new InvalidDataException("Invalid assembly metadata.");
                string key=blob.ReadSerializedString()!;
                string value=blob.ReadSerializedString()!;
                // Values are collected rather than overwritten, so a key that appears twice is
                // caught by the count checks below.
                if(key=="GuardianEdition")editions.Add(value);
                if(key=="GuardianReleaseVersion")releases.Add(value);
                if(key=="GuardianUpdatePublicKeyBase64")updates.Add(value);
                if(key=="GuardianLicencePublicKeyBase64")licences.Add(value);
            }
            if(editions.Count!=1||editions[0]!=edition)
                throw new InvalidDataException($"Payload edition does not match Setup: {name}");
            if(releases.Count!=1||releases[0]!=setupVersion.ToString(3))
                throw new InvalidDataException($"Payload release does not match Setup: {name}");
            if(edition=="global"&&requireTrust){
                if(updates.Count!=1||licences.Count!=1)
                    throw new InvalidDataException("Global payload requires unique update and licence public keys.");
                RegionalTrustPolicy.Validate(updates[0]??"",licences[0]??"");
                // The main assembly comes first in the loop, so its keys are recorded before the
                // helper's are compared against them.
                if(name=="PhoenixGuardian.dll"){updateKey=updates[0];licenceKey=licences[0];}
                else if(updates[0]!=updateKey||licences[0]!=licenceKey)
                    throw new InvalidDataException("Payload components have different trust keys.");
            }
        }
    }
}
