/*
 * Declares an async client that encrypts plaintext bytes and signs a digest, each returning the
 * resulting bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface IRspkgKeyVaultClient
{
    Task<byte[]> EncryptAsync(byte[] plaintext, CancellationToken ct);
    Task<byte[]> SignAsync(byte[] digest, CancellationToken ct);
}
