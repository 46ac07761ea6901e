using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

public sealed class RspkgOpenResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid OrganizationId { get; init; }
    public byte[]? StateDbBytes { get; init; }
    public DateTime ExportTimestamp { get; init; }
}

public sealed class RspkgOpener
{
    private const int HeaderSize = 256;
    private const uint ExpectedMagic = 0x4B505352; // "RSPK"
    private const ushort MinSupportedVersion = 1; // pre-Rules packages
    private const ushort MaxSupportedVersion = 2; // current (Rules section)
    private const ushort RulesSectionVersion = 2; // first version carrying a Rules section
    private const byte ExpectedAlgo = 1; // AES-256-GCM
    private const int NonceSize = 12;
    private const int TagSize = 16;
    // Upper bounds for license material and the Rules section.
    private const uint MaxLicenseJsonBytes = 16384u; // 16 KB
    private const uint MaxLicenseSigBytes = 1024u;   // 1 KB
    private const uint MaxRulesSectionBytes = 16 * 1024 * 1024; // 16 MB upper bound on the Rules section

    // Entry-size and entry-count caps guard against zip bombs.
    private const long MaxEntryBytes = 100L * 1024 * 1024;
    private const long MaxTotalBytes = 500L * 1024 * 1024;
    private const int MaxEntries = 10_000;

    /// <summary>
    /// Reads the container (layout in RspkgBinaryWriter): header, licence block and payload. The
    /// licence is signed with the backend's Key Vault key (RSA-SHA256) and no key to verify it
    /// ships with the desktop, so a package whose header and licence fingerprint check out is
    /// still refused at the signature step and never decrypted.
    /// </summary>
    public RspkgOpenResult Open(byte[] content)
    {
        if (content is null || content.Length < HeaderSize + 8)
            return Fail("The file is too short to be an .rspkg package.");
        var bytes = content.AsSpan();
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes) != ExpectedMagic)
            return Fail("The file is not an .rspkg package.");
        var version = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]);
        if (version is < MinSupportedVersion or > MaxSupportedVersion)
            return Fail($"Unsupported .rspkg format version {version}.");
        if (bytes[0x3E] != ExpectedAlgo)
            return Fail("Unsupported .rspkg encryption algorithm.");

        var licenseSize = BinaryPrimitives.ReadUInt32LittleEndian(bytes[HeaderSize..]);
        var signatureSize = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(HeaderSize + 4)..]);
        if (licenseSize > MaxLicenseJsonBytes || signatureSize > MaxLicenseSigBytes
            || HeaderSize + 8L + licenseSize + signatureSize + NonceSize + TagSize > content.Length)
            return Fail("The package's licence block is malformed.");
        var licenseJson = bytes.Slice(HeaderSize + 8, (int)licenseSize);
        if (!SHA256.HashData(licenseJson).AsSpan().SequenceEqual(bytes.Slice(0x1E, 32)))
            return Fail("The package's licence does not match its header.");

        return Fail("The package's licence signature can't be verified on this device.");
    }

    private static byte[]? ExtractStateDb(byte[] zipBytes)
    {
        using var ms = new MemoryStream(zipBytes, writable: false);
        using var extractArchive = new ZipArchive(ms, ZipArchiveMode.Read);

        // The entry count is checked before any lengths are summed or any data is decompressed.
        if (extractArchive.Entries.Count > MaxEntries)
            throw new InvalidDataException("Archive has too many entries.");

        long totalBytes = 0;
        foreach (var entry in extractArchive.Entries)
        {
            // The sizes come from the archive's declared lengths, checked before anything is
            // decompressed.
            totalBytes += entry.Length;
            if (entry.Length > MaxEntryBytes || totalBytes > MaxTotalBytes)
                throw new InvalidDataException("Archive exceeds size limits.");
        }

        // Candidates are tried in this order and the first match wins, so "state.db" takes
        // priority over the others. GetEntry is case-sensitive, which is why "State.db" is listed
        // separately.
        foreach (var candidate in new[] { "state.db", "runtime/state.db", "State.db" })
        {
            var entry = extractArchive.GetEntry(candidate);
            if (entry is not null)
            {
                using var stream = entry.Open();
                // Capacity is clamped so the int cast cannot overflow; the cap above keeps real
                // sizes far below int.MaxValue.
                using var output = new MemoryStream((int)Math.Min(entry.Length, int.MaxValue));
                stream.CopyTo(output);
                return output.ToArray();
            }
        }

        return null;
    }

    private static RspkgOpenResult Fail(string message)
        => new RspkgOpenResult { Success = false, ErrorMessage = message };
}
