/*
 * Tests of the payload Setup carries and of the verifiers that check a payload. Carried unpacks
 * the embedded archive into a name-to-bytes map. With copies that map with one entry replaced, and
 * Zip packs a map back into an in-memory archive. Each test feeds such rebuilt archives to a
 * verifier or a map reader and expects InvalidDataException for every altered form.
 */
using System.IO.Compression;
using System.Text;

namespace PhoenixGuardian.Setup.Tests;

/// <summary>The payload this Setup carries (the stand-in in stubs/) and the checks run on a payload before anything is written.</summary>
public class PayloadTests
{
    /// <summary>
    /// Archive entry names use forward slashes, including the helper's subfolder.
    /// </summary>
    private const string App = "PhoenixGuardian.dll", Helper = "NetworkHelper/PhoenixGuardian.NetworkHelper.dll";
    /// <summary>
    /// 64 hex-shaped characters, shaped like a SHA-256 digest, for the JSON maps.
    /// </summary>
    private static readonly string Hash = new('a', 64);
    private static readonly Version SetupVersion = typeof(Installer).Assembly.GetName().Version!;

    private static Dictionary<string, byte[]> Carried()
    {
        // Every entry is copied out before the archive is disposed, so the returned arrays outlive
        // it.
        using var archive = new ZipArchive(Installer.ReadPayload());
        return archive.Entries.ToDictionary(e => e.FullName, e =>
        {
            using var source = e.Open();
            var bytes = new MemoryStream();
            source.CopyTo(bytes);
            return bytes.ToArray();
        });
    }

    private static MemoryStream Zip(IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after disposing the archive, which writes the central
        // directory. The position is then rewound for readers.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var file in files)
                using (var entry = archive.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// The result is a new dictionary, so the map it was made from stays unchanged for the next
    /// case.
    /// </summary>
    private static Dictionary<string, byte[]> With(Dictionary<string, byte[]> files, string name, byte[] bytes) =>
        new(files) { [name] = bytes };

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    private static T? Read<T>(Func<ZipArchive, T?> read, Dictionary<string, byte[]> files) where T : class
    {
        using var archive = new ZipArchive(Zip(files));
        return read(archive);
    }

    /// <summary>The assembly with its GuardianEdition attribute value "iran" changed to "irak".</summary>
    private static byte[] OtherEdition(byte[] assembly)
    {
        var latin1 = Encoding.GetEncoding("ISO-8859-1");
        // Latin-1 maps each byte to one char, so the string index equals the byte offset. The 0x04
        // before "iran" is the string's length prefix in the attribute blob, so at+4 is the final
        // 'n'.
        int at = latin1.GetString(assembly).IndexOf("\u0004iran", StringComparison.Ordinal);
        Assert.True(at > 0);
        var copy = (byte[])assembly.Clone();
        copy[at + 4] = (byte)'k';
        return copy;
    }

    [Fact]
    public void CarriedPayloadUnpacksAndPassesIdentityVerification()
    {
        using (var zip = Installer.ReadPayload()) Installer.VerifyPayload(zip);
        var files = Carried();
        // Each .exe entry must be byte-identical to its .dll.
        Assert.Equal(files[App], files["PhoenixGuardian.exe"]);
        Assert.Equal(files[Helper], files["NetworkHelper/PhoenixGuardian.NetworkHelper.exe"]);
    }

    [Fact]
    public void PayloadOfAnotherEditionReleaseOrAssemblyIsRefused()
    {
        var files = Carried();
        PayloadIdentityVerifier.Verify(Zip(files), "iran", SetupVersion);
        // requireTrust: false skips the trust check, so the edition mismatch alone must cause the
        // refusal.
        Assert.Throws<InvalidDataException>(() => PayloadIdentityVerifier.Verify(Zip(files), "global", SetupVersion, requireTrust: false));
        Assert.Throws<InvalidDataException>(() => PayloadIdentityVerifier.Verify(Zip(files), "iran", new Version(2, 5, 0, 0)));
        // Three tamperings: the helper's bytes under the app's name, and a changed edition in each
        // assembly.
        foreach (var tampered in new[] { With(files, App, files[Helper]), With(files, App, OtherEdition(files[App])),
                     With(files, Helper, OtherEdition(files[Helper])) })
            Assert.Throws<InvalidDataException>(() => PayloadIdentityVerifier.Verify(Zip(tampered), "iran", SetupVersion));
    }

    [Fact]
    public void InstallAssetMapIsReadAndRefusedWhenInvalidOrAlsoShipped()
    {
        // Builds one JSON asset entry with a fixed size of 10 bytes and the Hash digest.
        static string Asset(string path) => $"{{\"Path\":\"{path}\",\"Bytes\":10,\"Sha256\":\"{Hash}\"}}";
        var files = Carried();
        // The carried payload has no asset map, so Read returns null.
        Assert.Null(Read(InstallAssetPayload.Read, files));
        string[] paths = { "tools/ffmpeg/ffmpeg.exe", "tools/ffmpeg/ffmpeg-capture.exe" };
        var mapped = With(files, InstallAssetPayload.ArchiveName, Utf8($"{{\"Files\":[{string.Join(",", paths.Select(Asset))}]}}"));
        Assert.Equal(paths, Read(InstallAssetPayload.Read, mapped)!.Files.Select(f => f.Path));
        // A map is refused when the archive also ships one of its mapped paths.
        Assert.Throws<InvalidDataException>(() => Read(InstallAssetPayload.Read, With(mapped, paths[1], new byte[10])));
        // A map listing only the first path is refused as well.
        Assert.Throws<InvalidDataException>(() => Read(InstallAssetPayload.Read,
            With(files, InstallAssetPayload.ArchiveName, Utf8($"{{\"Files\":[{Asset(paths[0])}]}}"))));
    }

    [Fact]
    public void DesktopRuntimeMapIsReadAndRefusedWhenInvalidOrAlsoShipped()
    {
        // Builds a carried payload plus a runtime map with one file entry. The version, target and
        // source vary per case.
        Dictionary<string, byte[]> Map(string version, string target, string source) => With(Carried(), DesktopRuntimePayload.ArchiveName,
            Utf8($"{{\"Version\":\"{version}\",\"InstallerHash\":\"{Hash}\",\"InstallerBytes\":1000," +
                 $"\"Files\":[{{\"Target\":\"{target}\",\"Source\":\"{source}\",\"Bytes\":10,\"Hash\":\"{Hash}\"}}]}}"));
        Assert.Null(Read(DesktopRuntimePayload.Read, Carried()));
        var map = Read(DesktopRuntimePayload.Read, Map("8.0.11", "hostfxr.dll", "host"))!;
        Assert.Equal(("8.0.11", "hostfxr.dll"), (map.Version, map.Files.Single().Target));
        // 8.0.11 is accepted while 9.0.0 is refused. Target coreclr.dll is refused, and so is a
        // target the payload already ships (the app assembly).
        Assert.Throws<InvalidDataException>(() => Read(DesktopRuntimePayload.Read, Map("9.0.0", "hostfxr.dll", "host")));
        Assert.Throws<InvalidDataException>(() => Read(DesktopRuntimePayload.Read, Map("8.0.11", "coreclr.dll", "host")));
        Assert.Throws<InvalidDataException>(() => Read(DesktopRuntimePayload.Read, Map("8.0.11", App, "core")));
    }
}
