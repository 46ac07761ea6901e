using System;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Serializes RSPKG package data into the binary format.
/// Header contains: package magic, version, orgId, checksum, and offset/size table.
/// </summary>
public interface IRspkgBinaryWriter
{
    /// <summary>
    /// The checksum, nonce, tag and payload are expected to come from IRspkgCryptoService; the
    /// rules section may be left out.
    /// </summary>
    byte[] WritePackage(
        Guid organizationId,
        byte[] contentChecksum,
        byte[] licenseJson,
        byte[] licenseSignature,
        byte[] nonce,
        byte[] tag,
        byte[] encryptedPayload,
        byte[]? rulesSection = null);
}
