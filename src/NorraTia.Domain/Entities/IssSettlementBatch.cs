using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Immutable ISS (SPEC-26) settlement batch. A batch aggregates per-shipment
/// <see cref="IssSettlementLineItem"/> records for the period
/// [<see cref="BatchPeriodStart"/>, <see cref="BatchPeriodEnd"/>] against one counterparty.
///
/// <para>
/// A batch is <b>frozen</b> once it reaches <see cref="IssBatchStatus.Cleared"/> —
/// the settlement engine MUST create a new batch for corrections. Only
/// <see cref="IssBatchStatus.Drafted"/>, <see cref="IssBatchStatus.Submitted"/> and
/// <see cref="IssBatchStatus.Disputed"/> batches are mutable.
/// </para>
///
/// <para>
/// Tenant scoping: the settlement engine owner's <c>OrganizationId</c> scopes the
/// row under normal multi-tenant rules. The counterparty is identified by
/// <see cref="CounterpartyEdiTradingPartnerId"/>, which itself is tenant-scoped on
/// the trading-partner side.
/// </para>
///
/// <para>
/// Monetary columns are stored in bigint MicroCents (1 = $0.000001 USD).
/// Convert at presentation boundaries only.
/// </para>
/// </summary>
public class IssSettlementBatch : BaseEntity, ITenantEntity
{
    /// <inheritdoc />
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The trading partner (counterparty railroad) identified by their SCAC.
    /// Resolves to <c>EdiTradingPartner.Id</c>.
    /// </summary>
    public Guid? CounterpartyEdiTradingPartnerId { get; private set; }

    /// <summary>
    /// SPEC-04 §6.4 — the ledger pool type's counterparty org. Populated for
    /// the auto-generated ISS batches that back ledger-signed POST/CONFIRM
    /// rows; historical SPEC-26 EDI counterparty batches leave it null. Exactly
    /// one of <see cref="CounterpartyEdiTradingPartnerId"/> /
    /// <see cref="CounterpartyOrganizationId"/> is set on any given batch row.
    /// </summary>
    public Guid? CounterpartyOrganizationId { get; private set; }

    /// <summary>First date covered by this batch (inclusive).</summary>
    public DateOnly BatchPeriodStart { get; private set; }

    /// <summary>Last date covered by this batch (inclusive).</summary>
    public DateOnly BatchPeriodEnd { get; private set; }

    /// <summary>Lifecycle state — see <see cref="IssBatchStatus"/>.</summary>
    public IssBatchStatus BatchStatus { get; private set; }

    /// <summary>
    /// Sum of <see cref="IssSettlementLineItem.NetAmountMicroCents"/> across this
    /// batch's line items. Kept denormalised on the batch so counterparty queries
    /// (e.g. "all batches submitted ≥ $X") don't have to scan line items.
    /// </summary>
    public long BatchTotalMicroCents { get; private set; }

    /// <summary>External clearing-house reference.</summary>
    public string? ClearingHouseReference { get; private set; }

    // ----------------------------------------------------------------
    // Signed-immutable-ledger columns — populated once the batch reaches
    // Cleared and is signed into the ledger.
    // ----------------------------------------------------------------

    /// <summary>When the railroad engine submitted this batch to the ISS clearing house.</summary>
    public DateTime? SubmittedAt { get; private set; }

    /// <summary>When the batch was accepted / cleared by the counterparty / clearing house.</summary>
    public DateTime? ClearedAt { get; private set; }

    /// <summary>
    /// When the settlement engine paid out from its ISS pool into the
    /// counterparty's ISS pool.
    /// </summary>
    public DateTime? SettledAt { get; private set; }

    /// <summary>
    /// Monotonically-assigned append-only ledger sequence. <c>null</c> for
    /// batches that never cross into the ledger (e.g. EDI-only historical
    /// batches that stay in <see cref="IssBatchStatus.Drafted"/>).
    /// </summary>
    public long? LedgerSequence { get; private set; }

    /// <summary>
    /// 32-byte SHA-256 of the previous batch's <see cref="EntryHash"/> within
    /// the same org × counterparty chain. For the first ever batch the
    /// sentinel is 32 zero bytes — see <c>LedgerEntryService</c>.
    /// </summary>
    public byte[]? PreviousHash { get; private set; }

    /// <summary>
    /// 32-byte SHA-256 over the canonical serialisation of this batch.
    /// Includes <see cref="PreviousHash"/> so the chain is tamper-evident.
    /// </summary>
    public byte[]? EntryHash { get; private set; }

    /// <summary>Version integer bound into the hash canonical form.</summary>
    public int? LedgerSchemaVersion { get; private set; }

    /// <summary>ISO-4217 currency code bound into the hash canonical form.</summary>
    public string? CurrencyCode { get; private set; }

    /// <summary>Timestamp bound into the hash canonical form (may differ from CreatedAt).</summary>
    public DateTime? LedgerSignedAtUtc { get; private set; }

    /// <summary>Counterparty's well-known-path ledger fetch verification timestamp, if done.</summary>
    public DateTime? LedgerVerifiedAtUtc { get; private set; }

    /// <summary>
    /// <c>true</c> when this batch has been signed into the ledger (has a
    /// sequence + hash). False for unsigned / historical batches.
    /// </summary>
    public bool HasLedgerEntry => LedgerSequence.HasValue && EntryHash is not null;

    /// <summary>
    /// For EF only; use Create or CreateForOrg so that exactly one counterparty field is set.
    /// </summary>
    private IssSettlementBatch() { } // EF

    /// <summary>
    /// Create a new draft batch. Line items are attached separately — the
    /// caller (generation service) is responsible for accumulating line items
    /// and calling <see cref="RecomputeTotal"/> before <see cref="Submit"/>.
    /// </summary>
    /// <param name="organizationId">Engine owner's tenant scope (caller's <c>OrganizationId</c>).</param>
    /// <param name="counterpartyEdiTradingPartnerId">
    /// The counterparty railroad's <c>EdiTradingPartner.Id</c>.
    /// </param>
    /// <param name="batchPeriodStart">Period start date (inclusive).</param>
    /// <param name="batchPeriodEnd">Period end date (inclusive). Must be &gt;= <paramref name="batchPeriodStart"/>.</param>
    /// <param name="createdBy">User ID driving generation. May be <c>null</c> for batches generated by a background job.</param>
    public static IssSettlementBatch Create(
        Guid organizationId,
        Guid counterpartyEdiTradingPartnerId,
        DateOnly batchPeriodStart,
        DateOnly batchPeriodEnd,
        string? createdBy = null)
    {
        // OrganizationId is not checked here, only the counterparty and period.
        if (counterpartyEdiTradingPartnerId == Guid.Empty)
        {
            throw new ArgumentException(
                "CounterpartyEdiTradingPartnerId is required",
                nameof(counterpartyEdiTradingPartnerId));
        }

        // Equal dates are allowed: a one-day batch has start == end, since both bounds are
        // inclusive.
        if (batchPeriodEnd < batchPeriodStart)
        {
            throw new ArgumentException(
                "BatchPeriodEnd must be on or after BatchPeriodStart",
                nameof(batchPeriodEnd));
        }

        // Sets only the EDI counterparty; CounterpartyOrganizationId stays null, which keeps the
        // "exactly one counterparty" rule.
        return new IssSettlementBatch
        {
            OrganizationId = organizationId,
            CounterpartyEdiTradingPartnerId = counterpartyEdiTradingPartnerId,
            BatchPeriodStart = batchPeriodStart,
            BatchPeriodEnd = batchPeriodEnd,
            BatchStatus = IssBatchStatus.Drafted,
            BatchTotalMicroCents = 0,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }

    /// <summary>
    /// SPEC-04 §6.4 — create a draft batch against a counterparty organization
    /// instead of an EDI trading partner. Sibling static factory to <see cref="Create"/>
    /// for the ledger POST/CONFIRM rails.
    /// </summary>
    public static IssSettlementBatch CreateForOrg(
        Guid organizationId,
        Guid counterpartyOrganizationId,
        DateOnly batchPeriodStart,
        DateOnly batchPeriodEnd,
        string? createdBy = null)
    {
        if (counterpartyOrganizationId == Guid.Empty)
        {
            throw new ArgumentException(
                "CounterpartyOrganizationId is required",
                nameof(counterpartyOrganizationId));
        }

        if (batchPeriodEnd < batchPeriodStart)
        {
            throw new ArgumentException(
                "BatchPeriodEnd must be on or after BatchPeriodStart",
                nameof(batchPeriodEnd));
        }

        // Mirror of Create: the EDI counterparty is explicitly null and the org counterparty is
        // set.
        return new IssSettlementBatch
        {
            OrganizationId = organizationId,
            CounterpartyEdiTradingPartnerId = null,
            CounterpartyOrganizationId = counterpartyOrganizationId,
            BatchPeriodStart = batchPeriodStart,
            BatchPeriodEnd = batchPeriodEnd,
            BatchStatus = IssBatchStatus.Drafted,
            BatchTotalMicroCents = 0,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }

    /// <summary>
    /// <c>true</c> when this batch can still accept line-item edits (status is
    /// <see cref="IssBatchStatus.Drafted"/>, <see cref="IssBatchStatus.Submitted"/>,
    /// or <see cref="IssBatchStatus.Disputed"/>). Once the batch clears, line items
    /// must form a new batch instead.
    /// </summary>
    public bool IsMutable()
    {
        // Cleared and Settled are left out, so both are frozen.
        return BatchStatus is IssBatchStatus.Drafted
            or IssBatchStatus.Submitted
            or IssBatchStatus.Disputed;
    }

    /// <summary>
    /// Replace the batch's total. Caller is responsible for summing
    /// <see cref="IssSettlementLineItem.NetAmountMicroCents"/> across the
    /// current line-item set before invoking — keeps this method declarative.
    /// </summary>
    /// <param name="lineItemNetSumMicroCents">
    /// Sum of net amounts across this batch's line items, in MicroCents (1 = $0.000001 USD).
    /// Must be non-negative.
    /// </param>
    /// <exception cref="InvalidOperationException">If the batch is no longer mutable.</exception>
    public void RecomputeTotal(long lineItemNetSumMicroCents)
    {
        // The mutability check runs before the argument check, so a frozen batch reports frozen
        // even for a negative total.
        EnsureMutable(nameof(RecomputeTotal));

        // Zero is allowed, e.g. for a batch with no line items.
        if (lineItemNetSumMicroCents < 0)
        {
            throw new ArgumentException(
                "Total cannot be negative",
                nameof(lineItemNetSumMicroCents));
        }

        // Stored as given; the value is not re-summed from line items here.
        BatchTotalMicroCents = lineItemNetSumMicroCents;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Submit the batch to the clearing house. Allowed from
    /// <see cref="IssBatchStatus.Drafted"/> or <see cref="IssBatchStatus.Disputed"/>.
    /// </summary>
    public void Submit(string? clearingHouseReference = null)
    {
        // Resubmission from Disputed is allowed. A second Submit while already Submitted throws,
        // so SubmittedAt is not silently moved.
        if (BatchStatus is not (IssBatchStatus.Drafted or IssBatchStatus.Disputed))
        {
            throw new InvalidOperationException(
                $"Cannot submit batch in status {BatchStatus}; must be Drafted or Disputed");
        }

        // Status and SubmittedAt change before the reference check, so a reference over 50
        // characters throws after the batch is already marked Submitted in memory.
        BatchStatus = IssBatchStatus.Submitted;
        SubmittedAt = DateTime.UtcNow;

        // A blank reference keeps any earlier value; a resubmission without a reference does not
        // clear it.
        if (!string.IsNullOrWhiteSpace(clearingHouseReference))
        {
            // The limit applies after trimming: "  ABC  " counts as 3 characters.
            if (clearingHouseReference.Trim().Length > 50)
            {
                throw new ArgumentException(
                    "ClearingHouseReference exceeds 50 characters",
                    nameof(clearingHouseReference));
            }
            ClearingHouseReference = clearingHouseReference.Trim();
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Counterparty disputes the batch. Only valid from <see cref="IssBatchStatus.Submitted"/>.
    /// Disputed batches can be re-submitted after corrections (rare — most disputes
    /// result in a new batch covering the corrected period).
    /// </summary>
    public void Dispute()
    {
        if (BatchStatus != IssBatchStatus.Submitted)
        {
            throw new InvalidOperationException(
                $"Cannot dispute batch in status {BatchStatus}; must be Submitted");
        }

        BatchStatus = IssBatchStatus.Disputed;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Counterparty / clearing house accepts the batch. Allowed from
    /// <see cref="IssBatchStatus.Submitted"/>. After this transition the batch
    /// is frozen — any correction must be expressed as a new batch.
    /// </summary>
    public void Clear()
    {
        if (BatchStatus != IssBatchStatus.Submitted)
        {
            throw new InvalidOperationException(
                $"Cannot clear batch in status {BatchStatus}; must be Submitted");
        }

        // Clear is the freezing step; after it IsMutable is false and RecomputeTotal throws.
        BatchStatus = IssBatchStatus.Cleared;
        ClearedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Settlement engine has paid out into the counterparty's ISS pool. Allowed
    /// from <see cref="IssBatchStatus.Cleared"/>.
    /// </summary>
    public void Settle()
    {
        if (BatchStatus != IssBatchStatus.Cleared)
        {
            throw new InvalidOperationException(
                $"Cannot settle batch in status {BatchStatus}; must be Cleared");
        }

        // Settled is terminal: none of the transitions shown leave it.
        BatchStatus = IssBatchStatus.Settled;
        SettledAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record the ledger sign-in for this batch — bound on batches that have
    /// already reached <see cref="IssBatchStatus.Cleared"/> or
    /// <see cref="IssBatchStatus.Settled"/>. State transition (if any) is the
    /// caller's responsibility; this method only writes the ledger columns.
    ///
    /// Append-only invariant: a batch can only receive a ledger entry once.
    /// Corrections are expressed as a NEW batch — never a re-sign on an
    /// existing row.
    /// </summary>
    /// <param name="ledgerSequence">Monotonically-assigned per-org ledger sequence; must be positive.</param>
    /// <param name="previousHash">Exactly 32 bytes — prior batch's entry hash or sentinel (32 zero bytes).</param>
    /// <param name="entryHash">Exactly 32 bytes — SHA-256 over canonical serialisation.</param>
    /// <param name="currencyCode">ISO-4217 currency code bound into the hash canonical form.</param>
    /// <param name="ledgerSchemaVersion">Schema-version integer bound into the hash canonical form; must be positive.</param>
    /// <param name="signedAtUtc">Signing timestamp bound into the hash canonical form.</param>
    /// <exception cref="InvalidOperationException">If the batch is not in Cleared or Settled, or already signed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">If <paramref name="ledgerSequence"/> or <paramref name="ledgerSchemaVersion"/> is not positive.</exception>
    /// <exception cref="ArgumentException">If hashes aren't 32 bytes, or <paramref name="currencyCode"/> is invalid.</exception>
    public void RecordLedgerEntry(
        long ledgerSequence,
        byte[] previousHash,
        byte[] entryHash,
        string currencyCode,
        int ledgerSchemaVersion,
        DateTime signedAtUtc)
    {
        // Signing only takes place after clearing, so the hashed content can no longer change
        // through RecomputeTotal.
        if (BatchStatus is not (IssBatchStatus.Cleared or IssBatchStatus.Settled))
        {
            throw new InvalidOperationException(
                $"Cannot record a ledger entry on batch in status {BatchStatus}; must be Cleared or Settled");
        }

        // HasLedgerEntry needs both the sequence and the hash, so a signed row cannot be signed a
        // second time.
        if (HasLedgerEntry)
        {
            throw new InvalidOperationException(
                "Ledger entry already recorded; a signed entry is immutable (corrections are a new batch)");
        }

        // All checks finish before any field is written, so a rejected call leaves the ledger
        // columns unchanged.
        if (ledgerSequence <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ledgerSequence),
                "LedgerSequence must be positive");
        }

        // The 32-byte length matches a SHA-256 digest; the contents themselves are not checked.
        if (previousHash is null || previousHash.Length != 32)
        {
            throw new ArgumentException(
                "previousHash must be exactly 32 bytes",
                nameof(previousHash));
        }

        if (entryHash is null || entryHash.Length != 32)
        {
            throw new ArgumentException(
                "entryHash must be exactly 32 bytes",
                nameof(entryHash));
        }

        if (string.IsNullOrWhiteSpace(currencyCode))
        {
            throw new ArgumentException("currencyCode is required", nameof(currencyCode));
        }
        // Only length is checked, and after trimming; ISO-4217 format is not verified.
        if (currencyCode.Trim().Length > 8)
        {
            throw new ArgumentException(
                "currencyCode exceeds 8 characters",
                nameof(currencyCode));
        }

        if (ledgerSchemaVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ledgerSchemaVersion),
                "LedgerSchemaVersion must be positive");
        }

        LedgerSequence = ledgerSequence;
        // The caller's arrays are stored by reference, so changing them afterwards would change
        // the recorded hashes.
        PreviousHash = previousHash;
        EntryHash = entryHash;
        CurrencyCode = currencyCode.Trim();
        LedgerSchemaVersion = ledgerSchemaVersion;
        // signedAtUtc is stored as given; its DateTimeKind is not checked or converted.
        LedgerSignedAtUtc = signedAtUtc;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stamp <see cref="LedgerVerifiedAtUtc"/> after the counterparty's
    /// well-known-path endpoint has been independently re-fetched and its
    /// bytes compared to what the engine holds. Idempotent — last-write-wins.
    /// </summary>
    public void MarkLedgerVerified(DateTime verifiedAtUtc)
    {
        // No status or HasLedgerEntry check, so this can stamp a batch that was never signed.
        LedgerVerifiedAtUtc = verifiedAtUtc;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Guard shared by mutating operations; the operation name is used only in the message.
    /// </summary>
    private void EnsureMutable(string operation)
    {
        if (!IsMutable())
        {
            throw new InvalidOperationException(
                $"Cannot {operation} on batch in status {BatchStatus}; batch is frozen");
        }
    }
}
