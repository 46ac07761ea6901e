/*
 * Clears the drafted settlement batches of one period, but only when the SettlementAccrual flag is
 * on. ClearPeriodAsync picks the path: without the SettlementLedger flag it calls RunClearAsync
 * directly; with it, it first validates the bank signer key, then runs RunClearAsync inside a
 * database transaction that holds an app lock. RunClearAsync loads the batches and their line
 * items. It only submits batches whose counterparty is a non-NPC carrier, and takes the rest
 * through Submit, Clear and Settle, posting the grace amount to the pair's interchange account. On
 * the ledger path, each cleared batch gets a hash-chained entry and two signatures, with
 * previousHash threaded from one batch to the next. All tracked changes are written by a single
 * SaveChangesAsync at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Economy.Ledger;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Economy.Ledger;

namespace NorraTia.Infrastructure.Services.Economy;

public class SettlementClearingService : ISettlementClearingService
{
    /// <summary>
    /// Passed to ExceedsClearingThreshold after the run to count how many touched accounts exceed
    /// it.
    /// </summary>
    private const long DefaultClearingThresholdMicroCents = 50_000_000_000L;
    private const int LedgerSchemaVersionV1 = 1;
    /// <summary>
    /// Written both into the signed projection and onto the batch, so the two always carry the same
    /// code.
    /// </summary>
    private const string LedgerCurrencyCode = "RCU";
    /// <summary>
    /// Share of each batch total counted as settled; the remainder becomes the grace amount posted
    /// to the interchange account.
    /// </summary>
    private const decimal GraceFraction = 0.05m;
    /// <summary>
    /// Matches the batch's real state at signing, because the ledger entry is appended after Clear
    /// and before Settle.
    /// </summary>
    private static readonly string SignedAtStatus = "Cleared";

    private readonly IApplicationDbContext _context;
    private readonly IFeatureFlagService _featureFlags;
    private readonly ISettlementLedgerSigner _ledgerSigner;
    private readonly ISettlementLedgerCanonicalizer _canonicalizer;
    private readonly ISettlementLedgerSql _ledgerSql;
    private readonly IHostEnvironment _environment;

    public SettlementClearingService(
        IApplicationDbContext context,
        IFeatureFlagService featureFlags,
        ISettlementLedgerSigner ledgerSigner,
        ISettlementLedgerCanonicalizer canonicalizer,
        ISettlementLedgerSql ledgerSql,
        IHostEnvironment environment)
    {
        _context = context;
        _featureFlags = featureFlags;
        _ledgerSigner = ledgerSigner;
        _canonicalizer = canonicalizer;
        _ledgerSql = ledgerSql;
        _environment = environment;
    }

    public async Task<SettlementClearingResult> ClearPeriodAsync(
        DateTime periodStart, DateTime periodEnd, CancellationToken ct = default)
    {
        if (!await _featureFlags.IsEnabledAsync("SettlementAccrual", ct))
        {
            // With accrual off, nothing is read or written and every count and sum is zero.
            return new SettlementClearingResult(0, 0, 0, 0, 0, 0, 0);
        }

        var ledgerEnabled = await _featureFlags.IsEnabledAsync("SettlementLedger", ct);
        if (!ledgerEnabled)
        {
            // Flag-off path: no ledger writes, no signatures, no transaction-scoped lock.
            return await RunClearAsync(periodStart, periodEnd, ledgerEnabled: false, ct);
        }

        // The clearing bank's signer key must be resolvable before any ledger
        // entry is written.
        SettlementLedgerConfigValidator.Validate(
            ledgerEnabled: true,
            signerKeyId: _ledgerSigner.ResolveSignerKeyId(SettlementSystem.ClearingBankOrganizationId),
            environmentName: _environment.EnvironmentName);

        // The lambda assigns this. If the lambda never runs, the caller gets this all-zero result.
        SettlementClearingResult result = new(0, 0, 0, 0, 0, 0, 0);
        await _context.ExecuteInTransactionAsync(async innerCt =>
        {
            // The lock is taken before RunClearAsync reads the ledger tail and allocates
            // sequences, so those reads happen while the lock is held.
            await _ledgerSql.AcquireAppLockAsync(innerCt);
            result = await RunClearAsync(periodStart, periodEnd, ledgerEnabled: true, innerCt);
        }, ct);
        return result;
    }

    private async Task<SettlementClearingResult> RunClearAsync(
        DateTime periodStart, DateTime periodEnd, bool ledgerEnabled, CancellationToken ct)
    {
        var startDate = DateOnly.FromDateTime(periodStart);
        var endDate = DateOnly.FromDateTime(periodEnd);

        // Only batches whose period matches the given dates exactly are picked, and they must
        // still be Drafted and have a counterparty. Deleted rows are excluded by hand because
        // IgnoreQueryFilters disables the global filters.
        var batches = await _context.IssSettlementBatches
            .IgnoreQueryFilters()
            .Where(b => b.DeletedAt == null
                     && b.CounterpartyOrganizationId != null
                     && b.BatchPeriodStart == startDate
                     && b.BatchPeriodEnd == endDate
                     && b.BatchStatus == IssBatchStatus.Drafted)
            .ToListAsync(ct);

        // An empty period returns before the ledger tail is read or anything is saved.
        if (batches.Count == 0)
        {
            return new SettlementClearingResult(0, 0, 0, 0, 0, 0, 0);
        }

        var batchIds = batches.Select(b => b.Id).ToList();
        var lineItems = await _context.IssSettlementLineItems
            .IgnoreQueryFilters()
            .Where(l => l.DeletedAt == null && batchIds.Contains(l.IssSettlementBatchId))
            .ToListAsync(ct);

        // Recompute batch totals to reflect any line-item mutations (adjustments,
        // reinstated rows) since the aggregation pass.
        var linesByBatch = lineItems
            .GroupBy(l => l.IssSettlementBatchId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Distinct counterparty ids narrow the carrier lookup to just the organizations that
        // appear in this period's batches.
        var counterpartyOrgs = batches
            .Select(b => b.CounterpartyOrganizationId!.Value)
            .Distinct()
            .ToList();

        var carrierOrgIds = await _context.Carriers
            .IgnoreQueryFilters()
            .Where(c => c.DeletedAt == null
                     && c.OrganizationId != null
                     && counterpartyOrgs.Contains(c.OrganizationId!.Value)
                     && !c.IsNpc)
            .Select(c => c.OrganizationId!.Value)
            .Distinct()
            .ToListAsync(ct);
        // A hash set makes the carrier check a constant-time lookup for each batch.
        var carrierOrgIdSet = carrierOrgIds.ToHashSet();

        // Keyed by the canonically ordered organization pair, so every batch between the same two
        // organizations updates one account instance.
        var accountCache = new Dictionary<(Guid, Guid), InterchangeAccount>();

        int held = 0, skipped = 0;
        long netAmount = 0, graceDebt = 0;

        // Ledger genesis: either the first entry of a fresh chain, or - when
        // the ledger already has entries - continue from the current tail.
        var previousHash = _canonicalizer.GenesisPreviousHash;
        // The chain continues from the EntryHash of the batch with the highest LedgerSequence.
        // With no ledger rows yet, the genesis hash is kept.
        if (ledgerEnabled)
        {
            var tail = await _context.IssSettlementBatches
                .IgnoreQueryFilters()
                .Where(b => b.LedgerSequence != null)
                .OrderByDescending(b => b.LedgerSequence)
                .Select(b => b.EntryHash)
                .FirstOrDefaultAsync(ct);
            if (tail is not null) previousHash = tail;
        }

        foreach (var batch in batches)
        {
            // Batches without line items keep their stored total, and totals are only recomputed
            // while IsMutable allows it.
            if (linesByBatch.TryGetValue(batch.Id, out var lines) && batch.IsMutable())
            {
                batch.RecomputeTotal(lines.Sum(l => l.NetAmountMicroCents));
            }

            var orgX = batch.OrganizationId;
            var orgY = batch.CounterpartyOrganizationId!.Value;

            // The clearing bank is excluded from this branch even if it is also a non-NPC carrier,
            // so batches with it as counterparty are always cleared.
            if (!SettlementSystem.IsClearingBank(orgY) && carrierOrgIdSet.Contains(orgY))
            {
                // Counterparties that are non-NPC carriers (and not the clearing
                // bank) are only submitted here, not cleared.
                batch.Submit(null);
                skipped++;
                continue;
            }

            // Example: a gross of 1,000,000 gives settledCents 50,000 and graceCents 950,000. A
            // gross of 30 gives 1.5, rounded away from zero to 2, so grace is 28. A gross of
            // -1,000,000 gives grace -950,000, which is clamped to 0.
            var gross = batch.BatchTotalMicroCents;
            var settledCents = (long)Math.Round(gross * GraceFraction, MidpointRounding.AwayFromZero);
            var graceCents = gross - settledCents;
            if (graceCents < 0) graceCents = 0;

            // The state order Submit, Clear, then Settle is kept on every cleared batch. The
            // ledger step must sit between Clear and Settle.
            batch.Submit(null);
            batch.Clear();

            // The ledger entry is written while the batch is Cleared, before it
            // is settled.
            if (ledgerEnabled)
            {
                // A batch with no line items is signed with an empty line list.
                var lines2 = linesByBatch.TryGetValue(batch.Id, out var ll) ? ll : [];
                // The returned hash becomes the previous hash for the next cleared batch in this
                // loop.
                previousHash = await AppendLedgerEntryAsync(batch, lines2, previousHash, ct);
            }

            batch.Settle();

            // When grace is zero, which includes every negative total, no interchange account is
            // resolved or created.
            if (graceCents > 0)
            {
                var account = await ResolveAccountAsync(accountCache, orgX, orgY, ct);
                account.ApplySettlement(orgX, graceCents);
            }

            // The result's netAmount sums graceCents and graceDebt sums settledCents. For a
            // negative total, graceDebt still receives the negative settled part.
            held++;
            netAmount += graceCents;
            graceDebt += settledCents;
        }

        // One save persists the batch changes, ledger signatures and new accounts together. On the
        // ledger path this falls inside the surrounding transaction.
        await _context.SaveChangesAsync(ct);

        var accountsExceeding = accountCache.Values
            .Count(a => a.ExceedsClearingThreshold(DefaultClearingThresholdMicroCents));

        return new SettlementClearingResult(
            batches.Count, held, skipped, accountCache.Count, accountsExceeding, netAmount, graceDebt);
    }

    /// <summary>
    /// Builds the canonical form of the batch and its lines, hashes it together with the previous
    /// hash, adds a bank signature and a carrier signature, and records the chain fields on the
    /// batch. The new entry hash is returned so the caller can chain it.
    /// </summary>
    private async Task<byte[]> AppendLedgerEntryAsync(
        IssSettlementBatch batch,
        IReadOnlyList<IssSettlementLineItem> lineItems,
        byte[] previousHash,
        CancellationToken ct)
    {
        // A fresh sequence is drawn for each appended entry, so the order of entries follows the
        // order of the loop.
        var sequence = await _ledgerSql.NextLedgerSequenceAsync(ct);
        var schemaVersion = LedgerSchemaVersionV1;

        var projection = new LedgerBatchProjection(
            LedgerSchemaVersion: schemaVersion,
            BatchId: batch.Id,
            OwnerOrganizationId: batch.OrganizationId,
            CounterpartyKind: LedgerCounterpartyKind.Organization,
            CounterpartyOrganizationId: batch.CounterpartyOrganizationId,
            CounterpartyEdiTradingPartnerId: null,
            CurrencyCode: LedgerCurrencyCode,
            BatchPeriodStart: batch.BatchPeriodStart,
            BatchPeriodEnd: batch.BatchPeriodEnd,
            BatchTotalMicroCents: batch.BatchTotalMicroCents,
            BatchStatusAtSigning: SignedAtStatus);
        var lines = lineItems.Select(l =>
            new LedgerLineProjection(
                Category: l.Category?.ToString(),
                GrossAmountMicroCents: l.GrossAmountMicroCents,
                NetAmountMicroCents: l.NetAmountMicroCents,
                ShipmentRef: l.ShipmentReference)).ToList();
        var canonical = _canonicalizer.BuildCanonicalV1(projection, lines);
        // Because the previous hash is part of the input, changing any earlier entry changes every
        // later hash.
        var entryHash = _canonicalizer.ComputeEntryHash(canonical, previousHash);

        // Bank signs first; the carrier counter-signature follows.
        var signedAt = DateTime.UtcNow;
        // Both signatures cover the same entry hash and share one timestamp, which is also stored
        // on the batch.
        AddSignature(
            batchId: batch.Id,
            role: SettlementLedgerRole.Bank,
            signerOrg: SettlementSystem.ClearingBankOrganizationId,
            entryHash: entryHash,
            signedAt: signedAt);
        // The counterparty counter-signs the same entry hash that the clearing bank signed above.
        AddSignature(
            batchId: batch.Id,
            role: SettlementLedgerRole.Carrier,
            signerOrg: batch.CounterpartyOrganizationId!.Value,
            entryHash: entryHash,
            signedAt: signedAt);

        batch.RecordLedgerEntry(
            ledgerSequence: sequence,
            previousHash: previousHash,
            entryHash: entryHash,
            currencyCode: LedgerCurrencyCode,
            ledgerSchemaVersion: schemaVersion,
            signedAtUtc: signedAt);

        return entryHash;
    }

    /// <summary>
    /// Signs a payload built from the schema version, algorithm, role, signer, key id and entry
    /// hash. It then adds a signature row to the context without saving; the caller's
    /// SaveChangesAsync persists it.
    /// </summary>
    private void AddSignature(
        Guid batchId,
        SettlementLedgerRole role,
        Guid signerOrg,
        byte[] entryHash,
        DateTime signedAt)
    {
        // The key is looked up per organization, so the bank row and the carrier row record
        // different key ids.
        var keyId = _ledgerSigner.ResolveSignerKeyId(signerOrg);
        var algorithm = _ledgerSigner.SignatureAlgorithm;
        var payload = _canonicalizer.BuildSignaturePayloadV1(
            LedgerSchemaVersionV1, algorithm, role, signerOrg, keyId, entryHash);
        var signature = _ledgerSigner.Sign(signerOrg, payload);

        var row = IssSettlementLedgerSignature.Create(
            issSettlementBatchId: batchId,
            role: role,
            signerOrganizationId: signerOrg,
            signerKeyId: keyId,
            signatureAlgorithm: algorithm,
            ledgerSchemaVersion: LedgerSchemaVersionV1,
            signature: signature,
            signedAtUtc: signedAt,
            createdBy: "SettlementLedger");
        _context.IssSettlementLedgerSignatures.Add(row);
    }

    /// <summary>
    /// Returns the account for an unordered pair of organizations, checking the cache first, then
    /// the database, and otherwise creating one.
    /// </summary>
    private async Task<InterchangeAccount> ResolveAccountAsync(
        Dictionary<(Guid, Guid), InterchangeAccount> cache,
        Guid orgX, Guid orgY,
        CancellationToken ct)
    {
        // Ordering the pair means (X, Y) and (Y, X) share one cache key and one database row.
        var (lo, hi) = InterchangeAccount.CanonicalOrder(orgX, orgY);
        if (cache.TryGetValue((lo, hi), out var account))
        {
            return account;
        }

        account = await _context.InterchangeAccounts
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(a => a.DeletedAt == null
                                   && a.OrganizationAId == lo
                                   && a.OrganizationBId == hi, ct);
        if (account is null)
        {
            // A newly created account starts at a zero balance and is added to the context
            // without saving here. Its persistence relies on the later SaveChangesAsync.
            account = InterchangeAccount.Create(lo, hi, createdBy: "SettlementClearing");
            _context.InterchangeAccounts.Add(account);
        }

        // Caching a newly created account keeps a second batch for the same pair from adding a
        // duplicate account before the save.
        cache[(lo, hi)] = account;
        return account;
    }
}
