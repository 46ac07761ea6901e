using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// SPEC-04 §6.4.2 — detached Ed25519 signature over a settlement ledger
/// batch entry, one row per party (engine / counterparty). The dual-party
/// model of §6.4.2 means a single batch may have up to two of these rows, one
/// per role. <see cref="IssSettlementBatch"/> already carries
/// <c>LedgerSequence</c>, <c>PreviousHash</c>, <c>EntryHash</c> and
/// <c>CurrencyCode</c>. The metadata (schemaVersion / currencyCode /
/// prevHash / createdAt) is sent alongside the signature on the wire so a
/// verifier can reconstruct the canonical form locally.
/// </summary>
public class IssSettlementLedgerSignature : BaseEntity
{
    /// <summary>
    /// One batch can have several rows; the one-per-role limit is not enforced here.
    /// </summary>
    public Guid IssSettlementBatchId { get; private set; }
    public SettlementLedgerRole Role { get; private set; }

    public Guid SignerOrganizationId { get; private set; }
    public string SignerKeyId { get; private set; } = string.Empty;
    public string SignatureAlgorithm { get; private set; } = string.Empty;
    public int LedgerSchemaVersion { get; private set; }
    /// <summary>
    /// Null-forgiving default for EF; Create always sets a non-empty array, stored by reference.
    /// </summary>
    public byte[] Signature { get; private set; } = null!;
    public DateTime SignedAtUtc { get; private set; }

    private IssSettlementLedgerSignature() { } // EF

    /// <summary>
    /// Key ID and algorithm are trimmed before the length check and before storing, so the limits
    /// (128 and 20) apply to the trimmed text.
    /// </summary>
    public static IssSettlementLedgerSignature Create(
        Guid issSettlementBatchId,
        SettlementLedgerRole role,
        Guid signerOrganizationId,
        string signerKeyId,
        string signatureAlgorithm,
        int ledgerSchemaVersion,
        byte[] signature,
        DateTime signedAtUtc,
        string? createdBy = null)
    {
        // Role and signedAtUtc are not validated; the signature bytes are not checked against the
        // batch hash here.
        if (issSettlementBatchId == Guid.Empty)
        {
            throw new ArgumentException(
                "IssSettlementBatchId is required",
                nameof(issSettlementBatchId));
        }
        if (signerOrganizationId == Guid.Empty)
        {
            throw new ArgumentException(
                "SignerOrganizationId is required",
                nameof(signerOrganizationId));
        }
        if (string.IsNullOrWhiteSpace(signerKeyId))
        {
            throw new ArgumentException(
                "SignerKeyId is required",
                nameof(signerKeyId));
        }
        if (signerKeyId.Trim().Length > 128)
        {
            throw new ArgumentException(
                "SignerKeyId exceeds 128 characters",
                nameof(signerKeyId));
        }
        if (string.IsNullOrWhiteSpace(signatureAlgorithm))
        {
            throw new ArgumentException(
                "SignatureAlgorithm is required",
                nameof(signatureAlgorithm));
        }
        if (signatureAlgorithm.Trim().Length > 20)
        {
            throw new ArgumentException(
                "SignatureAlgorithm exceeds 20 characters",
                nameof(signatureAlgorithm));
        }
        if (ledgerSchemaVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ledgerSchemaVersion),
                "LedgerSchemaVersion must be positive");
        }
        // Only emptiness is checked; signature length is not tied to SignatureAlgorithm.
        if (signature is null || signature.Length == 0)
        {
            throw new ArgumentException(
                "Signature is required",
                nameof(signature));
        }

        return new IssSettlementLedgerSignature
        {
            IssSettlementBatchId = issSettlementBatchId,
            Role = role,
            SignerOrganizationId = signerOrganizationId,
            SignerKeyId = signerKeyId.Trim(),
            SignatureAlgorithm = signatureAlgorithm.Trim(),
            LedgerSchemaVersion = ledgerSchemaVersion,
            Signature = signature,
            SignedAtUtc = signedAtUtc,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }
}
