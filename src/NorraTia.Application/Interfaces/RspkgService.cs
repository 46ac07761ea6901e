/*
 * Data for a package license: the license terms, the result of encrypting a payload with its
 * nonce, tag and key kept as separate byte arrays, and a block that pairs serialized license JSON
 * bytes with a signature.
 */
namespace NorraTia.Application.Interfaces;

public sealed class RspkgLicenseData
{
    public required Guid OrganizationId { get; init; }
    public required bool IsPaid { get; init; }
    public required DateTime IssuedAt { get; init; }
    public required DateTime ExpiresAt { get; init; }
    public required int MaxOfflineDays { get; init; }
}

public sealed class RspkgEncryptionResult
{
    public required byte[] EncryptedPayload { get; init; }
    public required byte[] Nonce { get; init; }
    public required byte[] Tag { get; init; }
    public required byte[] AesKey { get; init; }
}

public sealed class RspkgLicenseBlock
{
    public required byte[] LicenseJson { get; init; }
    public required byte[] Signature { get; init; }
}
