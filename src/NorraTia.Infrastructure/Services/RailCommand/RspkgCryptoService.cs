using System.Security.Cryptography;
using System.Text.Json;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Cryptographic operations for the LiveOps Simulator package pipeline.
/// </summary>
public sealed class RspkgCryptoService : IRspkgCryptoService
{
    private const int AesKeySize   = 32; // 256-bit
    private const int NonceSize    = 12; // 96-bit, recommended for AES-GCM
    private const int TagSize      = 16; // 128-bit authentication tag

    private readonly IRspkgKeyVaultClient _keyVaultClient;

    public RspkgCryptoService(IRspkgKeyVaultClient keyVaultClient)
    {
        _keyVaultClient = keyVaultClient;
    }

    /// <inheritdoc/>
    public RspkgEncryptionResult EncryptPayload(byte[] compressedArchive)
    {
        // A fresh key on every call means the random nonce is never paired with the same key
        // twice.
        var aesKey = RandomNumberGenerator.GetBytes(AesKeySize);
        var nonce  = RandomNumberGenerator.GetBytes(NonceSize);
        var tag    = new byte[TagSize];
        // GCM ciphertext is exactly as long as the input. Empty input gives an empty cipher that
        // still has a valid tag.
        var cipher = new byte[compressedArchive.Length];

        using var aesGcm = new AesGcm(aesKey, TagSize);
        // Encrypt fills the tag. Decryption needs the cipher, nonce, tag and key together.
        aesGcm.Encrypt(nonce, compressedArchive, cipher, tag);

        return new RspkgEncryptionResult
        {
            EncryptedPayload = cipher,
            Nonce            = nonce,
            Tag              = tag,
            AesKey           = aesKey,
        };
    }

    /// <inheritdoc/>
    public async Task<RspkgLicenseBlock> CreateLicenseBlockAsync(
        RspkgLicenseData licenseData,
        byte[] aesKey,
        CancellationToken ct)
    {
        // We include the AesKey here as base64 so the decryptor can retrieve it.
        // The whole license_json is signed by Key Vault (RSA-SHA256).
        var licenseObj = new
        {
            organizationId = licenseData.OrganizationId,
            isPaid         = licenseData.IsPaid,
            issuedAt       = licenseData.IssuedAt,
            expiresAt      = licenseData.ExpiresAt,
            maxOfflineDays = licenseData.MaxOfflineDays,
            aesKeyBase64   = Convert.ToBase64String(aesKey),
        };

        // The signature covers these exact bytes. A verifier must hash the stored license_json,
        // because re-serialising could change property order or escaping.
        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(licenseObj);
        // Key Vault RS256 signs a precomputed SHA-256 digest, so only these 32 bytes go to the
        // service.
        var digest    = SHA256.HashData(jsonBytes);

        // Sign the hash (not the full JSON) with Key Vault RSA key, RS256.
        var signature = await _keyVaultClient.SignAsync(digest, ct);

        return new RspkgLicenseBlock
        {
            LicenseJson = jsonBytes,
            Signature   = signature,
        };
    }

    /// <inheritdoc/>
    public byte[] ComputeContentChecksum(byte[] encryptedPayload)
        => SHA256.HashData(encryptedPayload);
}
