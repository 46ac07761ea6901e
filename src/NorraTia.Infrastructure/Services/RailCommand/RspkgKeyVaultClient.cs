using Azure.Security.KeyVault.Keys.Cryptography;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// RSA-OAEP-256 encryption and RS256 signing for the LiveOps Simulator .rspkg
/// package pipeline — uses the Azure Key Vault RSA key; never transmits the key
/// material itself.
/// </summary>
public sealed class RspkgKeyVaultClient : IRspkgKeyVaultClient
{
    private readonly CryptographyClient _cryptoClient;

    public RspkgKeyVaultClient(CryptographyClient cryptoClient)
    {
        _cryptoClient = cryptoClient;
    }

    /// <inheritdoc/>
    public async Task<byte[]> EncryptAsync(byte[] plaintext, CancellationToken ct)
    {
        // RSA-OAEP-256 caps plaintext at the key's byte length minus 66, e.g. 190 bytes for a
        // 2048-bit key. A 32-byte AES key fits.
        var result = await _cryptoClient.EncryptAsync(
            EncryptionAlgorithm.RsaOaep256,
            plaintext,
            ct);

        return result.Ciphertext;
    }

    /// <inheritdoc/>
    public async Task<byte[]> SignAsync(byte[] digest, CancellationToken ct)
    {
        // The digest must already be a 32-byte SHA-256 hash, because Key Vault signs it as given
        // without hashing again.
        var result = await _cryptoClient.SignAsync(
            SignatureAlgorithm.RS256,
            digest,
            ct);

        return result.Signature;
    }
}
