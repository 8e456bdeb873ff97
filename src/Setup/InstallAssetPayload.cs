/*
 * Reads and checks the JSON map in a setup package that lists install assets to be downloaded
 * rather than shipped inside it. The embedded catalog, loaded once into GroupsByPath, fixes the
 * allowed paths and their labels. Read finds the single map entry and validates it against either
 * the catalog paths or the legacy ffmpeg pair. It then rejects a package that also ships a mapped
 * path directly or through the NetworkHelper shared list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace PhoenixGuardian.Setup;

/// <summary>Install assets mapped into a package. Labels come only from the embedded Persian/English catalog, never from the map itself.</summary>
internal sealed record InstallAssetPayload(InstallAssetPayload.AssetFile[] Files)
{
    internal const string ArchiveName = ".install-assets.json";
    internal const string LegacyArchiveName = ".ffmpeg.json";
    internal const string UserAgent = "PhoenixGuardianSetup-Prerequisite/1.0";
    private static readonly string[] LegacyPaths =
    {
        "tools/ffmpeg/ffmpeg.exe",
        "tools/ffmpeg/ffmpeg-capture.exe"
    };
    private const string Mirror =
        "https://downloads.example/storage/runtime/phoenix-guardian/";
    /// <summary>
    /// This is built by the static initializer, so a missing or malformed catalog fails the first
    /// use of the type.
    /// </summary>
    private static readonly Dictionary<string, AssetGroup> GroupsByPath = ReadCatalog();
    internal static IReadOnlyList<string> Paths { get; } =
        Array.AsReadOnly(GroupsByPath.Keys.ToArray());

    internal static bool IsMapPath(string path) => path == ArchiveName || path == LegacyArchiveName;
    internal static string EntryPath(ZipArchiveEntry entry) => entry.FullName.Replace('\\', '/');
    internal static InstallAssetPayload? Read(ZipArchive archive)
    {
        // Matching ignores case, and Take(2) is enough to spot a duplicate; the exact-case check
        // below then rejects a name such as ".FFMPEG.json".
        var entries = archive.Entries.Where(entry =>
            IsMapPath(EntryPath(entry).ToLowerInvariant())).Take(2).ToArray();
        if (entries.Length == 0) return null;
        if (entries.Length != 1 || !IsMapPath(entries[0].FullName) ||
            entries[0].Length <= 0 || entries[0].Length > 64 * 1024)
            throw new InvalidDataException("Invalid install assets map entry.");
        using var stream = entries[0].Open();
        var payload = JsonSerializer.Deserialize<InstallAssetPayload>(stream) ??
            throw new InvalidDataException("Missing install assets map.");
        // A map stored under the legacy name is validated against LegacyPaths.
        payload.Validate(entries[0].FullName == LegacyArchiveName);
        var external = payload.Files.Select(file => file.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The comparison ignores case, so an entry "Tools/FFmpeg/ffmpeg.exe" collides with a
        // mapped "tools/ffmpeg/ffmpeg.exe".
        if (archive.Entries.Any(entry => external.Contains(EntryPath(entry))))
            throw new InvalidDataException("An install asset has multiple providers.");
        var shared = archive.GetEntry("NetworkHelper/.shared");
        if (shared is not null)
        {
            using var reader = new StreamReader(shared.Open());
            // Each line names a file relative to NetworkHelper and is rebased before the same
            // collision check.
            while (reader.ReadLine() is { } line)
                if (external.Contains("NetworkHelper/" + line.Replace('\\', '/')))
                    throw new InvalidDataException("An install asset has multiple providers.");
        }
        return payload;
    }
    internal void Validate(bool legacy = false)
    {
        var expected = legacy ? LegacyPaths : Paths;
        var paths = new HashSet<string>(StringComparer.Ordinal);
        // Every expected path must appear exactly once, since the count must match and paths.Add
        // fails on a repeat, so listing ffmpeg.exe twice is rejected. Each size must be between 1
        // byte and 256 MiB, and each hash must be 64 hex digits.
        if (Files == null || Files.Length != expected.Count ||
            Files.Any(file => file == null || !expected.Contains(file.Path, StringComparer.Ordinal) ||
                !paths.Add(file.Path) || file.Bytes <= 0 || file.Bytes > 256L * 1024 * 1024 ||
                file.Sha256?.Length != 64 || !file.Sha256.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid install asset mapping.");
    }

    private static Dictionary<string, AssetGroup> ReadCatalog()
    {
        using var stream = typeof(InstallAssetPayload).Assembly.GetManifestResourceStream(
            "iran-install-assets.json") ?? throw new InvalidDataException(
            "Missing Iran install assets catalog.");
        var catalog = JsonSerializer.Deserialize<AssetCatalog>(stream) ??
            throw new InvalidDataException("Invalid Iran install assets catalog.");
        // ToDictionary throws if two groups claim the same path, so each path maps to one label
        // group.
        return catalog.Groups.SelectMany(group => group.Paths.Select(path => (path, group)))
            .ToDictionary(item => item.path, item => item.group, StringComparer.Ordinal);
    }

    private sealed record AssetCatalog(AssetGroup[] Groups);
    private sealed record AssetGroup(string Fa, string En, string[] Paths);

    internal sealed record AssetFile(string Path, long Bytes, string Sha256)
    {
        internal string LabelFa => GroupsByPath[Path].Fa;
        internal string LabelEn => GroupsByPath[Path].En;
        /// <summary>
        /// The lower-cased hash forms the folder, so identical content gives the same URL; legacy
        /// files keep their file name, while the others end in "asset".
        /// </summary>
        internal Uri DownloadUri => new($"{Mirror}{
            (LegacyPaths.Contains(Path, StringComparer.Ordinal)
                ? $"ffmpeg/{Sha256.ToLowerInvariant()}/{System.IO.Path.GetFileName(Path)}"
                : $"install-assets/{Sha256.ToLowerInvariant()}/asset")}");
    }
}
