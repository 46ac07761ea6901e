using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Serialises the block-level <c>.rspkg</c> SLP container:
///
/// <code>
/// Header (256 bytes, offset 0x000):
///   0x000  uint32  Magic         'RSPK' = 0x4B505352
///   0x004  uint16  FormatVersion  = 1 (LICENSE ONLY) or 2 (V2 WITH RULES SECTION)
///   0x006  byte[16] OrganizationId
///   0x016  int64   IssuedUtcMs
///   0x01E  byte[32] LicenseFingerprint  (SHA-256 of license_json)
///   0x03E  byte     EncryptionAlgorithm  1 = AES-GCM-256
///   0x03F  byte[32] WrappedAesKey  (zeros)
///   0x05F  byte[32] ContentChecksum  (SHA-256 of the encrypted payload)
///   0x07F  byte[129] Reserved  (zeros)
///
/// Size fields (after the header):
///   0x100  uint32  LicenseJsonSize
///   0x104  uint32  LicenseSignatureSize
///
/// License Block  (when FormatVersion >= 1):
///   license_json  : UTF-8 JSON
///   signature     : RSA-SHA256 over SHA256(license_json), produced by Azure Key Vault
///
/// Rules Archive Block (ONLY when FormatVersion == 2):
///   rulesJsonSize : 4-byte little-endian length prefix, then that many bytes of
///                   the rules section. A v1 container has no such block.
///
/// Payload Block (AES-256-GCM encrypted):
///   nonce  : 12 bytes
///   tag    : 16 bytes
///   data   : encrypted payload
/// </code>
/// </summary>
public sealed class RspkgBinaryWriter : IRspkgBinaryWriter
{
    // 0x4B505352 little-endian => "RSPK".
    private const uint Magic             = 0x4B505352u;
    private const ushort FormatVersionV1 = 1;
    private const ushort FormatVersionV2 = 2;
    private const byte EncryptionAlgorithmAesGcm = 1;

    // Fixed header size; reserved bytes pad to this boundary.
    private const int HeaderSize = 256;

    public byte[] WritePackage(
        Guid organizationId,
        byte[] contentChecksum,
        byte[] licenseJson,
        byte[] licenseSignature,
        byte[] nonce,
        byte[] tag,
        byte[] encryptedPayload,
        byte[]? rulesSection = null)
    {
        // Null and empty rules sections both produce a v1 file with no rules block, so a
        // zero-length rules block is never written.
        var hasRulesSection = rulesSection is { Length: > 0 };
        var formatVersion   = hasRulesSection ? FormatVersionV2 : FormatVersionV1;

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(Magic);
        bw.Write(formatVersion);
        // Guid.ToByteArray stores the first three Guid fields little-endian, so these 16 bytes
        // differ from the hex order of the Guid's string form. A reader must rebuild it with the
        // Guid(byte[]) constructor.
        bw.Write(organizationId.ToByteArray());             // 16 bytes
        bw.Write(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); // 8 bytes

        // License fingerprint: SHA-256 of license_json
        var fingerprint = System.Security.Cryptography.SHA256.HashData(licenseJson);
        // These are the same bytes that CreateLicenseBlockAsync hashes before signing, so this
        // equals the signed digest as long as licenseJson arrives unchanged.
        bw.Write(fingerprint);                              // 32 bytes

        bw.Write(EncryptionAlgorithmAesGcm);               // 1 byte

        // WrappedAesKey — written as zeros.
        bw.Write(new byte[32]);                             // 32 bytes

        // The offsets assume a 32-byte checksum: 4+2+16+8+32+1+32+32 = 127, which leaves 129 bytes
        // of padding. No input length is checked here.
        bw.Write(contentChecksum);                          // 32 bytes

        // Pad the header to HeaderSize (start of the LicenseJsonSize field)
        var currentPos = (int)ms.Position;
        // A longer checksum shrinks the pad and moves no later field to its documented offset.
        // Past 256 bytes the array size goes negative and this throws.
        bw.Write(new byte[HeaderSize - currentPos]);

        // BinaryWriter writes both sizes little-endian, at 0x100 and 0x104.
        bw.Write((uint)licenseJson.Length);                 // LicenseJsonSize
        bw.Write((uint)licenseSignature.Length);            // LicenseSignatureSize

        // License Block
        bw.Write(licenseJson);
        bw.Write(licenseSignature);

        // Rules Archive Block (v2 only), written before the Payload Block.
        if (hasRulesSection)
        {
            // The length prefix lets a reader step over the rules to reach the payload. Its
            // position is found from the two size fields.
            bw.Write((uint)rulesSection!.Length);
            bw.Write(rulesSection);
        }

        // Payload Block
        bw.Write(nonce);                                    // 12 bytes
        // The nonce and tag carry no length prefixes, so a reader takes fixed 12 and 16 bytes.
        // Other sizes would shift the payload.
        bw.Write(tag);                                      // 16 bytes
        // The payload has no size field and runs to the end of the file. Its length is the total
        // length minus everything before it.
        bw.Write(encryptedPayload);

        return ms.ToArray();
    }
}
