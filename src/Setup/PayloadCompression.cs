/*
 * Decompresses an installer payload into an output stream. The first six bytes choose between a
 * single-entry 7z archive and a raw Brotli stream. Both paths share one copy loop that caps output
 * at 1 GiB.
 */
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace PhoenixGuardian.Setup;

internal static class PayloadCompression {
	internal const string InnerName = "payload.zip";
	private const long MaximumZipBytes = 1024L * 1024 * 1024;

	private static ReadOnlySpan<byte> SevenZipMagic => new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };

	/// <summary>Accept an LZMA2 7z container and fall back to a Brotli stream otherwise.</summary>
	internal static void Unpack(Stream source, Stream output) {
		Span<byte> magic = stackalloc byte[6];
		// ReadExactly throws if fewer than six bytes exist, and resetting Position requires a
		// seekable source.
		source.ReadExactly(magic);
		source.Position = 0;
		if (!magic.SequenceEqual(SevenZipMagic)) {
			// The last argument, true, keeps the source open after the Brotli stream is disposed.
			using var brotli = new BrotliStream(source, CompressionMode.Decompress, true);
			Copy(brotli, output);
			return;
		}

		using IArchive archive = SevenZipArchive.OpenArchive(source, ReaderOptions.ForExternalStream);
		// Taking only two entries is enough to reject archives with more than one entry without
		// enumerating them all.
		var entries = archive.Entries.Take(2).ToArray();
		if (entries.Length != 1) throw new InvalidDataException("Unexpected LZMA2 entry count.");
		var entry = entries[0];
		if (entry.Key != InnerName || entry.IsDirectory || entry.IsEncrypted ||
		    entry.Size <= 0 || entry.Size > MaximumZipBytes || entry.CompressionType != CompressionType.LZMA)
			throw new InvalidDataException("Invalid LZMA2 product archive.");
		using Stream decoded = entry.OpenEntryStream();
		// A decoded length that differs from the declared entry size is treated as corruption.
		if (Copy(decoded, output) != entry.Size)
			throw new InvalidDataException("Incomplete LZMA2 product archive.");
	}

	private static long Copy(Stream decoded, Stream output) {
		byte[] buffer = new byte[1024 * 1024];
		long total = 0;
		int count;
		while ((count = decoded.Read(buffer)) != 0) {
			total += count;
			// The limit is checked before each write, so the output never exceeds 1 GiB.
			if (total > MaximumZipBytes)
				throw new InvalidDataException("Product archive exceeds the supported size.");
			output.Write(buffer, 0, count);
		}
		return total;
	}
}
