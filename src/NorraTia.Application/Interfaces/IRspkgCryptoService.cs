using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// RSPKG encryption and license signing service.
/// Uses AES-256-GCM for payload encryption and ECDSA P-256 for license signing.
/// </summary>
public interface IRspkgCryptoService
{
    /// <summary>
    /// Returns the ciphertext together with the nonce, tag and AES key; the key is needed to create
    /// the license block.
    /// </summary>
    RspkgEncryptionResult EncryptPayload(byte[] compressedArchive);

    Task<RspkgLicenseBlock> CreateLicenseBlockAsync(
        RspkgLicenseData licenseData,
        byte[] aesKey,
        CancellationToken ct);

    /// <summary>
    /// The checksum is taken over the encrypted payload, not the plaintext archive.
    /// </summary>
    byte[] ComputeContentChecksum(byte[] encryptedPayload);
}

