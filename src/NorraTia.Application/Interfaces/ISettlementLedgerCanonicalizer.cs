/*
 * Declares the byte-building steps of a hash-chained settlement ledger. It produces canonical
 * bytes for a batch and its lines, a hash of the line items, and an entry hash that combines
 * canonical bytes with a previous hash. It also builds the payload to be signed from the schema
 * version, algorithm, role, signer organization, signer key id and entry hash.
 */
using System;
using System.Collections.Generic;
using NorraTia.Application.Services.Economy.Ledger;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Produces canonical bytes for settlement ledger v1 (hashing) and signature payloads.
/// </summary>
public interface ISettlementLedgerCanonicalizer
{
    byte[] BuildCanonicalV1(LedgerBatchProjection batch, IReadOnlyList<LedgerLineProjection> lines);

    byte[] ComputeLineItemsHash(IReadOnlyList<LedgerLineProjection> lines);

    byte[] GenesisPreviousHash { get; }

    byte[] ComputeEntryHash(byte[] canonicalV1, byte[] previousHash);

    byte[] BuildSignaturePayloadV1(
        int ledgerSchemaVersion,
        string signatureAlgorithm,
        SettlementLedgerRole role,
        Guid signerOrganizationId,
        string signerKeyId,
        byte[] entryHash);
}
