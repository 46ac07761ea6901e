using System.IO.Compression;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Detects and unwraps a .yrrg container, yielding the inner RLE-compressed CMFC
/// bytes ready for AA 01 stream scanning.
///
/// A file that starts with the zip local-header magic (PK\x03\x04) is opened as a zip
/// archive and must contain a .tmp entry — a zip without one is a hard failure, never
/// a raw fallback. Any other file is returned as a raw save.
/// </summary>
public class YrrgContainerReader
{
    private static readonly byte[] ZipMagic = { 0x50, 0x4B, 0x03, 0x04 };

    public async Task<ContainerResult> ReadAsync(Stream fileStream, CancellationToken ct)
    {
        // Length is read up front; this needs a seekable stream, since Position is also reset
        // below.
        var compressedSize = fileStream.Length;
        fileStream.Position = 0;

        if (await IsZipArchiveAsync(fileStream, ct))
        {
            fileStream.Position = 0;
            return await ReadFromZipAsync(fileStream, compressedSize, ct);
        }

        fileStream.Position = 0;
        return await ReadRawAsync(fileStream, compressedSize, ct);
    }

    /// <summary>
    /// True when the first four bytes are the zip local-header magic. The stream
    /// position is left after the read; the caller resets it.
    /// </summary>
    private static async Task<bool> IsZipArchiveAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        // A file shorter than four bytes cannot match and is read as a raw save.
        return await stream.ReadAsync(header, ct) == 4 &&
               header.AsSpan().SequenceEqual(ZipMagic);
    }

    private static async Task<ContainerResult> ReadFromZipAsync(
        Stream stream, long compressedSize, CancellationToken ct)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        // Only the first entry whose name ends in .tmp (case-insensitive) is used; any others are
        // ignored.
        var tmpEntry = archive.Entries
            .FirstOrDefault(e => e.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));

        if (tmpEntry is null)
        {
            throw new InvalidDataException(
                "No .tmp file found in .yrrg archive. Not a valid TrainController project file.");
        }

        // MemoryStream and ToArray cannot hold more than Array.MaxLength bytes, so larger declared
        // sizes are rejected before reading.
        if (tmpEntry.Length < 0 || tmpEntry.Length > Array.MaxLength)
        {
            throw new InvalidDataException(
                "The .tmp entry in the .yrrg archive declares a size that cannot be read into memory.");
        }

        using var entryStream = tmpEntry.Open();
        using var ms = new MemoryStream();
        // Reading stops with an error if the entry yields more than it declares, so a false length
        // cannot grow the buffer past the check above.
        await CopyUpToAsync(entryStream, ms, tmpEntry.Length, ct);
        return new ContainerResult(
            ms.ToArray(),
            ContainerFormat.Zip,
            tmpEntry.Name,
            CompressedSizeBytes: compressedSize,
            UncompressedSizeBytes: tmpEntry.Length);
    }

    /// <summary>
    /// Copies <paramref name="source"/> into <paramref name="destination"/>, failing when
    /// the source yields more than <paramref name="maxBytes"/> bytes.
    /// </summary>
    private static async Task CopyUpToAsync(
        Stream source, Stream destination, long maxBytes, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            if (total > maxBytes)
            {
                throw new InvalidDataException(
                    "The .tmp entry in the .yrrg archive is larger than its declared size.");
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    private static async Task<ContainerResult> ReadRawAsync(
        Stream stream, long size, CancellationToken ct)
    {
        // The cast assumes the raw file fits in an int-sized buffer; a larger stream makes this
        // capacity invalid.
        using var ms = new MemoryStream((int)size);
        await stream.CopyToAsync(ms, ct);
        return new ContainerResult(ms.ToArray(), ContainerFormat.RawMfc, null,
            CompressedSizeBytes: size, UncompressedSizeBytes: size);
    }
}
