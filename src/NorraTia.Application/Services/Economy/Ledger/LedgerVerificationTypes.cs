using NorraTia.Application.Services.Economy.Ledger;

namespace NorraTia.Application.Services.Economy.Ledger;

/// <summary>
/// Verification-side envelope for a recomputed ledger entry. Carries both the
/// batch header, its ordered lines (in <see cref="LedgerLineProjection.LineItemSeq"/> order), the
/// stored hash values, and every signature on the entry—so the verifier can
/// regenerate the canonical bytes, compare both hashes, and then verify each
/// signature payload independently.
///
/// <para>
/// Changes here are contract-level—bump
/// <see cref="LedgerBatchProjection.LedgerSchemaVersion"/> in the projection before
/// introducing a shape change, so callers know to re-baseline.
/// </para>
/// </summary>
/// <param name="Batch">
/// Header fields that participate in the canonical string. Pass the same values
/// that were used at sign time; do not substitute from a different row.
/// </param>
/// <param name="Lines">
/// Lines for the batch, ordered by <see cref="LedgerLineProjection.LineItemSeq"/>
/// (ascending). The canonicalizer sorts internally, but a deterministic incoming
/// order also helps print byte-identical traces across runs.
/// </param>
/// <param name="StoredPreviousHash">
/// The <c>previous_hash_bytea</c> read from the row. Used as the previous-hash input
/// of the entry hash, and compared against <see cref="ExpectedPreviousHash"/> for
/// chain-link verification.
/// </param>
/// <param name="StoredEntryHash">
/// The <c>entry_hash_bytea</c> read from the row. Compared against the recomputed
/// canonical bytes hash; mismatch means tampering or a divergent canonicalizer.
/// </param>
/// <param name="Signatures">
/// All signatures attached to the entry. A row signed by both the owner organisation
/// and the counterparty produces two signature entries with different roles.
/// </param>
public sealed record LedgerVerificationInput(
    LedgerBatchProjection Batch,
    IReadOnlyList<LedgerLineProjection> Lines,
    byte[] StoredPreviousHash,
    byte[] StoredEntryHash,
    IReadOnlyList<LedgerSignatureProjection> Signatures)
{
    /// <summary>
    /// The hash of the preceding ledger row for this org/direction pair, or
    /// <see langword="null"/> for the first row. Compared byte-for-byte against
    /// <see cref="StoredPreviousHash"/>.
    /// </summary>
    public byte[]? ExpectedPreviousHash { get; init; }
}

/// <summary>
/// Result of recomputing the canonical hash and checking signatures for a single
/// ledger batch. Every flag is independently set so a specific failure reason
/// (table mismatch vs. signature tampering vs. backdated chain link) can be
/// reported without re-running the verifier.
/// </summary>
/// <param name="BatchId">
/// Audit trail back to the batch being verified — kept on the report so logs do
/// not need a separate correlation step.
/// </param>
/// <param name="HashOk">
/// <see langword="true"/> when <c>SHA256(canonicalV1 || previousHash)</c> equals the stored
/// <c>entry_hash_bytea</c>. First signal that the canonicalizer input was
/// modified after signing.
/// </param>
/// <param name="ChainOk">
/// <see langword="true"/> when the row's <c>previous_hash_bytea</c> matches the
/// expected hash for the immediately preceding ledger row. Detects reordering, row
/// deletion, or cross-org substitution.
/// </param>
/// <param name="OwnerSigOk">
/// <see langword="true"/> when an owner-role signature is present and verifies
/// against the canonical payload under the signer's public key. Owner is the
/// organisation that originated the batch
/// (<see cref="LedgerBatchProjection.OwnerOrganizationId"/>).
/// </param>
/// <param name="CounterpartySigOk">
/// <see langword="true"/> when a counterparty-role signature is present and
/// verifies against the canonical payload. The counterparty is the party
/// acknowledging the batch — e.g. a railroad acknowledging an interline settlement.
/// </param>
/// <param name="RoleMappingOk">
/// <see langword="true"/> when the signers conform to the ledger contract: each
/// role carries the signer organisation expected for it. Detects swapped
/// org→role labels or arguments passed in the wrong order at sign time.
/// </param>
/// <param name="Overall">
/// <see langword="true"/> when every individual check passes.
/// </param>
/// <param name="ExpectedEntryHashHex">
/// Lowercase hex of the recomputed entry hash — i.e.
/// <c>SHA256(canonicalV1 || PreviousHash)</c>. Present for operator diagnostics when
/// <see cref="HashOk"/> is false; do not round-trip back into a signature.
/// </param>
/// <param name="StoredEntryHashHex">
/// Lowercase hex of the stored <c>entry_hash_bytea</c>. Used alongside
/// <see cref="ExpectedEntryHashHex"/> to surface the mismatch without needing the
/// signed payload bytes.
/// </param>
/// <param name="FailureReason">
/// Human-readable single-line summary of the first failure found. Meant for
/// operators, not parsed by tooling.
/// </param>
public sealed record SettlementLedgerVerificationReport(
    Guid BatchId,
    bool HashOk,
    bool ChainOk,
    bool OwnerSigOk,
    bool CounterpartySigOk,
    bool RoleMappingOk,
    bool Overall,
    string ExpectedEntryHashHex,
    string StoredEntryHashHex,
    string FailureReason);
