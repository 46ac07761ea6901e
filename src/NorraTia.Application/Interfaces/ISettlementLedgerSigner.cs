using System;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Signs settlement ledger payloads. Dev implementation uses a static local ECDSA key;
/// production will delegate to Key Vault with a per-org key registry.
/// </summary>
public interface ISettlementLedgerSigner
{
    string SignatureAlgorithm { get; }

    /// <summary>
    /// Key ids are resolved per organization. Sign takes the organization, not a key id.
    /// </summary>
    string ResolveSignerKeyId(Guid signerOrganizationId);

    byte[] Sign(Guid signerOrganizationId, byte[] signaturePayloadV1);
}
