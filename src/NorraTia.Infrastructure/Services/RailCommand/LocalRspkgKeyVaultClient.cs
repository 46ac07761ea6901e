using System.Security.Cryptography;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Local-development IRspkgKeyVaultClient backed by a single in-process RSA-2048 pair,
/// operating directly on raw digests: SignAsync is PKCS1v1.5/SHA-256 (RFC 7518 RS256)
/// and EncryptAsync is RSA-OAEP/SHA-256 (RFC 8017).
///
/// The RSA instance is held as an instance field and disposed via
/// IDisposable.Dispose(), so it stays usable across calls for the object's lifetime.
/// </summary>
public sealed class LocalRspkgKeyVaultClient : IRspkgKeyVaultClient, IDisposable
{
    private readonly RSA _rsa;

    public LocalRspkgKeyVaultClient()
    {
        // A new key pair per instance: tokens signed or data encrypted by one instance cannot be
        // checked or decrypted by another or after a restart.
        _rsa = RSA.Create(keySizeInBits: 2048);
    }

    public Task<byte[]> EncryptAsync(byte[] plaintext, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var ciphertext = _rsa.Encrypt(plaintext, RSAEncryptionPadding.OaepSHA256);
        return Task.FromResult(ciphertext);
    }

    public Task<byte[]> SignAsync(byte[] digest, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // SignHash expects a precomputed SHA-256 digest; a digest of the wrong length makes it
        // throw.
        var signature = _rsa.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Task.FromResult(signature);
    }

    public void Dispose()
    {
        _rsa.Dispose();
    }
}
