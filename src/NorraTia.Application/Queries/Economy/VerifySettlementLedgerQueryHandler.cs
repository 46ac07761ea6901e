/*
 * Checks stored settlement ledger entries, either for one batch or for an inclusive range of
 * ledger sequences. HandleAsync decides access from the current user's organization and roles,
 * loads batches with global query filters ignored, and takes the expected previous hash from the
 * nearest lower-sequence entry. VerifyAsync then loads the batch's non-deleted line items and
 * signatures, BuildInput turns them into a LedgerVerificationInput, and the injected verifier
 * produces one report per batch. In range mode the expected previous hash is carried forward from
 * batch to batch, so chain links are checked in sequence order.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Economy.Ledger;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Recomputes a batch's canonical bytes, entry hash and ledger signatures from stored data and verifies
/// them against the stored values (Spec 436 §4.4). Read-only: the chain is append-only by policy, so a
/// mismatch is reported, never repaired here.
/// </summary>
public sealed class VerifySettlementLedgerQueryHandler
    : IQueryHandler<VerifySettlementLedgerQuery, Result<SettlementLedgerVerifyResponse>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Performs the actual hash and signature checks; this handler only gathers and projects the
    /// data they need.
    /// </summary>
    private readonly ISettlementLedgerVerifier _verifier;
    private readonly ISettlementLedgerCanonicalizer _canonicalizer;

    public VerifySettlementLedgerQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ISettlementLedgerVerifier verifier,
        ISettlementLedgerCanonicalizer canonicalizer)
    {
        _context = context;
        _currentUser = currentUser;
        _verifier = verifier;
        _canonicalizer = canonicalizer;
    }

    public async Task<Result<SettlementLedgerVerifyResponse>> HandleAsync(
        VerifySettlementLedgerQuery query, CancellationToken cancellationToken = default)
    {
        var orgId = _currentUser.OrganizationId;
        // Either admin role grants access to both modes, and membership in the clearing bank
        // organization is a separate, equal grant.
        var isAdmin = _currentUser.IsInRole("Admin") || _currentUser.IsInRole("SuperAdmin");
        var isClearing = orgId == SettlementSystem.ClearingBankOrganizationId;

        // Single-batch verification — the path an A/P operator uses on an invoice's "Verify Entry" button.
        if (query.BatchId.HasValue)
        {
            // Global query filters are bypassed, so this lookup sees batches of any organization;
            // access is checked explicitly below instead.
            var batch = await _context.IssSettlementBatches
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(b => b.Id == query.BatchId.Value, cancellationToken);

            if (batch is null)
                return Result<SettlementLedgerVerifyResponse>.Failure("Settlement batch not found.");
            // A batch without a ledger entry is rejected here, before its LedgerSequence is read
            // for the predecessor lookup.
            if (!batch.HasLedgerEntry)
                return Result<SettlementLedgerVerifyResponse>.Failure("Settlement batch has no verifiable ledger entry.");

            // A batch is verifiable by its two parties plus the clearing bank and a system admin (§5.3).
            var isParty = orgId == batch.OrganizationId || orgId == batch.CounterpartyOrganizationId;
            if (!(isAdmin || isClearing || isParty))
                return Result<SettlementLedgerVerifyResponse>.Failure("Not authorized to verify this settlement batch.");

            // The expected link comes from whichever entry sits just below this batch's sequence,
            // not from the batch's own stored PreviousHash, so the verifier can compare the two.
            var expectedPreviousHash = await PredecessorHashAsync(batch.LedgerSequence!.Value, cancellationToken);
            var report = await VerifyAsync(batch, expectedPreviousHash, cancellationToken);
            return Result<SettlementLedgerVerifyResponse>.Success(
                new SettlementLedgerVerifyResponse(new[] { report }, report.Overall));
        }

        // Range verification by ledger sequence. Restricted to the clearing bank / a system admin — the
        // whole-chain form is the production integrity scan, not something a seller runs against itself.
        if (query.FromSequence is not { } from || query.ToSequence is not { } to)
            return Result<SettlementLedgerVerifyResponse>.Failure(
                "Provide a BatchId or a FromSequence/ToSequence range.");
        if (!isAdmin && !isClearing)
            return Result<SettlementLedgerVerifyResponse>.Failure(
                "Range verification is restricted to the clearing bank or a system administrator.");
        // Equal bounds are allowed and select a single sequence.
        if (to < from)
            return Result<SettlementLedgerVerifyResponse>.Failure(
                "ToSequence must be greater than or equal to FromSequence.");

        // Both bounds are inclusive and results are sorted ascending so each batch follows its
        // chain predecessor; for 5 to 7 with all present, batches 5, 6 and 7 come back in that
        // order.
        var batches = await _context.IssSettlementBatches
            .IgnoreQueryFilters()
            .Where(b => b.LedgerSequence != null && b.LedgerSequence >= from && b.LedgerSequence <= to)
            .OrderBy(b => b.LedgerSequence)
            .ToListAsync(cancellationToken);

        // An empty range is reported as a success with an overall result of true, not as an error.
        if (batches.Count == 0)
            return Result<SettlementLedgerVerifyResponse>.Success(
                new SettlementLedgerVerifyResponse(Array.Empty<SettlementLedgerVerificationReport>(), true));

        // The first batch's predecessor may sit just below the range; verify the chain across the whole
        // range even though the reports are scoped to it.
        var previousHash = await PredecessorHashAsync(batches[0].LedgerSequence!.Value, cancellationToken);

        var reports = new List<SettlementLedgerVerificationReport>(batches.Count);
        foreach (var batch in batches)
        {
            var report = await VerifyAsync(batch, previousHash, cancellationToken);
            reports.Add(report);

            // The next batch is expected to link to this batch's stored entry hash; when that hash
            // is null the previous value is kept, so with batches 5, 6 and 7 and a null hash on 6,
            // batch 7 is checked against 5's hash.
            if (batch.EntryHash is not null)
                previousHash = batch.EntryHash;
        }

        // Overall is true only when every per-batch report passes.
        return Result<SettlementLedgerVerifyResponse>.Success(
            new SettlementLedgerVerifyResponse(reports, reports.All(r => r.Overall)));
    }

    /// <summary>Entry hash of the chain entry immediately below <paramref name="sequence"/> (or the genesis hash).</summary>
    private async Task<byte[]> PredecessorHashAsync(long sequence, CancellationToken ct)
    {
        // Takes the highest sequence strictly below the given one, so gaps in numbering are
        // skipped; projecting to EntryHash means a missing row and a row with a null hash both
        // yield null and fall back to the genesis hash.
        var predecessor = await _context.IssSettlementBatches
            .IgnoreQueryFilters()
            .Where(b => b.LedgerSequence != null && b.LedgerSequence < sequence)
            .OrderByDescending(b => b.LedgerSequence)
            .Select(b => b.EntryHash)
            .FirstOrDefaultAsync(ct);

        return predecessor ?? _canonicalizer.GenesisPreviousHash;
    }

    /// <summary>Builds the pure-verifier projection from stored rows and runs the 436 §4.4 checks.</summary>
    private async Task<SettlementLedgerVerificationReport> VerifyAsync(
        IssSettlementBatch batch, byte[] expectedPreviousHash, CancellationToken ct)
    {
        // Because global filters are bypassed, soft-deleted rows are excluded explicitly by
        // DeletedAt here and in the signature query.
        var lines = await _context.IssSettlementLineItems
            .IgnoreQueryFilters()
            .Where(l => l.IssSettlementBatchId == batch.Id && l.DeletedAt == null)
            .ToListAsync(ct);

        var signatures = await _context.IssSettlementLedgerSignatures
            .IgnoreQueryFilters()
            .Where(s => s.IssSettlementBatchId == batch.Id && s.DeletedAt == null)
            .ToListAsync(ct);

        var input = BuildInput(batch, lines, signatures, expectedPreviousHash);
        return _verifier.Verify(input);
    }

    private static LedgerVerificationInput BuildInput(
        IssSettlementBatch batch,
        IReadOnlyList<IssSettlementLineItem> lines,
        IReadOnlyList<IssSettlementLedgerSignature> signatures,
        byte[] expectedPreviousHash)
    {
        // Missing stored values get fixed defaults of schema version 1 and currency RCU, the
        // status is always recorded as Cleared, and the counterparty kind is Organization when a
        // counterparty organization id is set, otherwise EdiTradingPartner.
        var batchProjection = new LedgerBatchProjection(
            LedgerSchemaVersion: batch.LedgerSchemaVersion ?? 1,
            BatchId: batch.Id,
            OwnerOrganizationId: batch.OrganizationId,
            CounterpartyKind: batch.CounterpartyOrganizationId.HasValue
                ? LedgerCounterpartyKind.Organization
                : LedgerCounterpartyKind.EdiTradingPartner,
            CounterpartyOrganizationId: batch.CounterpartyOrganizationId,
            CounterpartyEdiTradingPartnerId: batch.CounterpartyEdiTradingPartnerId,
            CurrencyCode: batch.CurrencyCode ?? "RCU",
            BatchPeriodStart: batch.BatchPeriodStart,
            BatchPeriodEnd: batch.BatchPeriodEnd,
            BatchTotalMicroCents: batch.BatchTotalMicroCents,
            BatchStatusAtSigning: "Cleared");

        // Category is turned into its string name, and a null category stays null.
        var lineProjections = lines.Select(l => new LedgerLineProjection(
            Category: l.Category?.ToString(),
            GrossAmountMicroCents: l.GrossAmountMicroCents,
            NetAmountMicroCents: l.NetAmountMicroCents,
            ShipmentRef: l.ShipmentReference)).ToList();

        var sigProjections = signatures.Select(s => new LedgerSignatureProjection(
            Role: s.Role,
            SignerOrganizationId: s.SignerOrganizationId,
            SignerKeyId: s.SignerKeyId,
            SignatureAlgorithm: s.SignatureAlgorithm,
            LedgerSchemaVersion: s.LedgerSchemaVersion,
            Signature: s.Signature)).ToList();

        // Null stored hashes become empty arrays, while the chain-derived expected previous hash
        // is passed separately so the verifier can compare it with the stored PreviousHash.
        return new LedgerVerificationInput(
            batchProjection,
            lineProjections,
            batch.PreviousHash ?? Array.Empty<byte>(),
            batch.EntryHash ?? Array.Empty<byte>(),
            sigProjections)
        { ExpectedPreviousHash = expectedPreviousHash };
    }
}
