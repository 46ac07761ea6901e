/*
 * Accrues inter-organization settlement charges for one layout over one period. It loads
 * carrier-assigned shipment legs starting in the period and keeps those whose ledger lists the
 * layout. For each leg it prices up to three tariff categories and files the resulting line items
 * into one open batch per counterparty organization, creating or reusing that batch. Tariffs are
 * resolved once per run and shared across all legs. Previously posted (batch, leg, category) lines
 * are loaded first so a re-run adds nothing twice. Every new batch and line is persisted by a
 * single save at the end.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy;

/// <summary>Period-end settlement accrual.</summary>
public class SettlementAccrualService : ISettlementAccrualService
{
    /// <summary>
    /// Used for every read and for staging new batches and lines, which are written only by the
    /// final save.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies both the categories active for an era and organization and the tariff for each of
    /// them.
    /// </summary>
    private readonly ISettlementTariffResolver _tariffResolver;
    private readonly IFeatureFlagService _featureFlags;

    // 1 currency unit = 1,000,000 µ¢ (10^6 µ¢ ≜ $1).
    private const decimal MicroCentsPerCurrencyUnit = 1_000_000m;

    // Miles ↔ km, used only for the Mileage coefficient.
    private const decimal MilesPerKilometer = 0.621371m;

    public SettlementAccrualService(
        IApplicationDbContext context,
        ISettlementTariffResolver tariffResolver,
        IFeatureFlagService featureFlags)
    {
        _context = context;
        _tariffResolver = tariffResolver;
        _featureFlags = featureFlags;
    }

    /// <summary>
    /// Returns an all-zero result, without writing anything, when the feature flag is off, the
    /// layout is unknown or no leg starts in the period. Otherwise it reports legs examined,
    /// same-org skips, batches touched, lines created and the summed batch totals.
    /// </summary>
    public async Task<SettlementAccrualResult> AccrueForLayoutAsync(
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        string eraCode,
        CancellationToken ct = default)
    {
        if (!await _featureFlags.IsEnabledAsync("SettlementAccrual", ct))
        {
            return new SettlementAccrualResult(layoutId, 0, 0, 0, 0, 0L);
        }

        // An unknown layout makes FirstOrDefaultAsync yield Guid.Empty, which the next check turns
        // into an empty result.
        var layoutOrgId = await _context.Layouts
            .Where(l => l.Id == layoutId)
            .Select(l => l.OrganizationId)
            .FirstOrDefaultAsync(ct);
        if (layoutOrgId == Guid.Empty)
        {
            return new SettlementAccrualResult(layoutId, 0, 0, 0, 0, 0L);
        }

        // Legs with a carrier whose scheduled sim-day window starts in the period, so a leg
        // spanning several periods is accrued once, in the period where it starts.
        var legs = await _context.ShipmentLegs
            .Where(l => l.CarrierId != null
                     && l.ScheduledStartSimDate <= periodEnd
                     && l.ScheduledStartSimDate >= periodStart)
            .ToListAsync(ct);
        if (legs.Count == 0)
        {
            return new SettlementAccrualResult(layoutId, 0, 0, 0, 0, 0L);
        }

        // Ledgers are fetched in one query for all legs and indexed by id for the per-leg loop.
        var legLedgerIds = legs.Select(l => l.ShipmentLedgerId).Distinct().ToList();
        var ledgers = await _context.ShipmentLedger
            .Where(s => legLedgerIds.Contains(s.Id))
            .ToListAsync(ct);
        var ledgerById = ledgers.ToDictionary(s => s.Id);

        // Org lookup for each participating carrier, read across tenants; soft-deleted carriers
        // are excluded.
        var carrierIds = legs
            .Where(l => l.CarrierId.HasValue)
            .Select(l => l.CarrierId!.Value)
            .Distinct()
            .ToList();
        var carrierOrgById = await _context.Carriers
            .IgnoreQueryFilters()
            .Where(c => carrierIds.Contains(c.Id) && c.DeletedAt == null)
            .Select(c => new
                         {
                             c.Id,
                             c.OrganizationId
                         })
            .ToDictionaryAsync(c => c.Id, c => c.OrganizationId, ct);

        // Which categories apply to THIS accrual run, and their rates. This is the no-silent-
        // default guard: a tariff-resolution miss for a category skips only that category's
        // coefficient entirely, never guesses a number and never posts $0.
        var activeCategories = await _tariffResolver.ActiveCategoriesAsync(eraCode, layoutOrgId, ct);
        // Only Remote, Mileage and PerDiem can ever be priced below, even if the resolver reports
        // other active categories.
        var applicableCategories = activeCategories
            .Where(c => c is SettlementCategory.Remote or SettlementCategory.Mileage or SettlementCategory.PerDiem)
            .ToHashSet();

        // Values may be null when resolution fails; the per-category checks below then skip that
        // category.
        var tariffByCategory = new Dictionary<SettlementCategory, SettlementTariff?>();
        foreach (var category in applicableCategories)
        {
            tariffByCategory[category] = await _tariffResolver.ResolveAsync(
                eraCode, category, carType: null, layoutOrgId, ct);
        }

        // legsConsidered counts only legs whose ledger was found and includes the layout; same-org
        // legs are counted in both counters.
        int legsConsidered = 0, legsSkippedSameOrg = 0;
        // These three dictionaries are all keyed by counterparty organization id, one batch per
        // payor.
        var batchByCounterpartyOrg = new Dictionary<Guid, IssSettlementBatch>();
        var lineCountByBatchId = new Dictionary<Guid, int>();
        var totalByBatchId = new Dictionary<Guid, long>();
        var startDate = DateOnly.FromDateTime(periodStart);
        var endDate = DateOnly.FromDateTime(periodEnd);
        // Counts line items actually added in this run and is reported as LineItemsCreated.
        int lineCarrierId = 0;

        // Re-run safety: load this period's open, non-deleted batches against this layout's org
        // and the keys of every non-deleted line already linked to a shipment leg in them, so a
        // repeated accrual run skips an already-posted (batch, leg, category) triple instead of
        // adding a duplicate.
        var existingBatches = await _context.IssSettlementBatches
            .IgnoreQueryFilters()
            .Where(b => b.DeletedAt == null
                     && b.CounterpartyOrganizationId == layoutOrgId
                     && b.BatchPeriodStart == startDate
                     && b.BatchPeriodEnd == endDate
                     && b.BatchStatus == 0)
            .ToListAsync(ct);
        // If several open batches match one organization, the first returned is reused.
        var existingBatchByOrg = existingBatches
            .GroupBy(b => b.OrganizationId)
            .ToDictionary(g => g.Key, g => g.First());
        var existingBatchIds = existingBatches.Select(b => b.Id).ToList();
        // When no open batch exists the line-item query is skipped and the set starts empty. It
        // also records keys added during this run.
        var alreadyPostedKeys = existingBatchIds.Count == 0
            ? new HashSet<(Guid Batch, Guid Leg, SettlementCategory? Category)>()
            : (await _context.IssSettlementLineItems
                .IgnoreQueryFilters()
                .Where(l => l.DeletedAt == null && existingBatchIds.Contains(l.IssSettlementBatchId)
                         && l.ShipmentLegId != null)
                .Select(l => new
                             {
                                 l.IssSettlementBatchId,
                                 l.ShipmentLegId,
                                 l.Category
                             })
                .ToListAsync(ct))
            .Select(x => (x.IssSettlementBatchId, x.ShipmentLegId!.Value, x.Category))
            .ToHashSet();

        foreach (var leg in legs)
        {
            // Legs of other layouts are dropped here, since the leg query is not filtered by
            // layout.
            if (!ledgerById.TryGetValue(leg.ShipmentLedgerId, out var ledger)) continue;
            if (!LedgerInvolvesLayout(ledger, layoutId)) continue;
            legsConsidered++;

            carrierOrgById.TryGetValue(leg.CarrierId!.Value, out var carrierOrg);
            // A carrier that is missing or soft-deleted has no entry, so the leg is billed to the
            // clearing bank organization.
            var counterpartyOrgId = carrierOrg ?? SettlementSystem.ClearingBankOrganizationId;
            var origin = layoutOrgId;

            // Same-org leg: no inter-org debt to settle.
            if (counterpartyOrgId == origin)
            {
                legsSkippedSameOrg++;
                continue;
            }

            // Example: a leg scheduled for 36 hours gives 1.5 days, rounded up to 2.
            var custodyDays = CustodyDays(leg.ScheduledStartSimDate, leg.ScheduledEndSimDate);
            // A leg without posted revenue counts as zero, which only disables the Remote
            // category.
            var postedRevenue = leg.PostedRevenueMicroCents ?? 0L;

            var legLines = new List<(SettlementCategory Category, long Principal, long Fee)>();

            if (applicableCategories.Contains(SettlementCategory.PerDiem)
                && tariffByCategory.TryGetValue(SettlementCategory.PerDiem, out var perDiemTariff)
                && perDiemTariff?.RatePerUnit is { } perDiemRate)
            {
                // Example: a rate of 12.5 over 3 custody days is 37.5 currency units, or
                // 37,500,000 µ¢. Principal and fee are the same amount.
                var amount = ToMicroCents(perDiemRate * custodyDays);
                if (amount > 0L) legLines.Add((SettlementCategory.PerDiem, amount, amount));
            }

            if (applicableCategories.Contains(SettlementCategory.Mileage)
                && tariffByCategory.TryGetValue(SettlementCategory.Mileage, out var mileageTariff)
                && mileageTariff?.RatePerUnit is { } mileageRate)
            {
                // Example: 100 km becomes 62.1371 miles; at a rate of 2 that is 124.2742 units, or
                // 124,274,200 µ¢.
                var miles = leg.DistanceKm * MilesPerKilometer;
                var amount = ToMicroCents(mileageRate * miles);
                if (amount > 0L) legLines.Add((SettlementCategory.Mileage, amount, amount));
            }

            // Percentage of POSTED revenue; applies only when the leg has posted revenue.
            if (applicableCategories.Contains(SettlementCategory.Remote)
                && tariffByCategory.TryGetValue(SettlementCategory.Remote, out var remoteTariff)
                && remoteTariff?.RatePerUnit is { } percentRate
                && postedRevenue > 0L)
            {
                // The rate is a percentage. Example: 5,000,000 µ¢ of revenue at 2.5 gives 125,000
                // µ¢. The line's gross is the full revenue and its net is the fee.
                var fee = (long)Math.Round(postedRevenue * (percentRate / 100m), MidpointRounding.AwayFromZero);
                if (fee > postedRevenue) fee = postedRevenue; // defensive cap: never exceed posted revenue
                if (fee > 0L) legLines.Add((SettlementCategory.Remote, postedRevenue, fee));
            }

            // A leg with no priced category creates no batch, so it never adds an empty batch.
            if (legLines.Count == 0) continue;

            if (!batchByCounterpartyOrg.TryGetValue(counterpartyOrgId, out var batch))
            {
                // Reuse an existing open batch for this period and payor; line-level duplicates
                // are caught by the already-posted keys.
                if (existingBatchByOrg.TryGetValue(counterpartyOrgId, out var existing))
                {
                    batch = existing;
                    // A reused batch's running total starts from its stored total, so new fees are
                    // added on top of it.
                    totalByBatchId[counterpartyOrgId] = existing.BatchTotalMicroCents;
                }
                else
                {
                    // The payor is the batch's owning organization and the layout's organization
                    // is its counterparty, matching the filter used to find existing batches.
                    batch = IssSettlementBatch.CreateForOrg(
                        organizationId: counterpartyOrgId,
                        counterpartyOrganizationId: origin,
                        batchPeriodStart: startDate,
                        batchPeriodEnd: endDate,
                        createdBy: "SettlementAccrual");
                    _context.IssSettlementBatches.Add(batch);
                    totalByBatchId[counterpartyOrgId] = 0L;
                }

                batchByCounterpartyOrg[counterpartyOrgId] = batch;
                lineCountByBatchId[counterpartyOrgId] = 0;
            }

            foreach (var (category, principal, fee) in legLines)
            {
                // The category is cast to nullable so the tuple matches the key type loaded from
                // stored lines.
                var dedupeKey = (batch.Id, leg.Id, (SettlementCategory?)category);
                // HashSet.Add returns false for a key already present, which skips the line.
                if (!alreadyPostedKeys.Add(dedupeKey))
                {
                    continue; // re-run safety: this exact line was already posted
                }

                var line = IssSettlementLineItem.Create(
                    organizationId: counterpartyOrgId,
                    issSettlementBatchId: batch.Id,
                    shipmentReference: ShipmentReferenceFor(leg, category),
                    commodityCode: NormalizeCommodity(ledger.OriginalCommodity),
                    grossAmountMicroCents: principal,
                    netAmountMicroCents: fee,
                    0L,
                    ruleAllocationJson: null,
                    createdBy: "SettlementAccrual",
                    category: category,
                    shipmentLegId: leg.Id);

                _context.IssSettlementLineItems.Add(line);
                lineCountByBatchId[counterpartyOrgId]++;
                // Only the fee (net amount) counts toward the batch total, not the principal.
                totalByBatchId[counterpartyOrgId] += fee;
                lineCarrierId++;
            }
        }

        long totalPostedMicroCents = 0L;
        // Each touched batch receives its final running total, and the reported total sums these,
        // including any amounts a reused batch already held.
        foreach (var (counterpartyOrgId, batch) in batchByCounterpartyOrg)
        {
            batch.RecomputeTotal(totalByBatchId[counterpartyOrgId]);
            totalPostedMicroCents += totalByBatchId[counterpartyOrgId];
        }

        // Nothing is written until this call, which commits all new batches and lines together.
        await _context.SaveChangesAsync(ct);

        return new SettlementAccrualResult(
            LayoutId: layoutId,
            LegsConsidered: legsConsidered,
            LegsSkippedSameOrg: legsSkippedSameOrg,
            BatchesAffected: batchByCounterpartyOrg.Count,
            LineItemsCreated: lineCarrierId,
            TotalAccruedMicroCents: totalPostedMicroCents);
    }

    private static int CustodyDays(DateTime scheduledStart, DateTime scheduledEnd)
    {
        // Partial days round up. A zero or negative span still yields the minimum of one day.
        var days = (int)Math.Ceiling((scheduledEnd - scheduledStart).TotalDays);
        return days < 1 ? 1 : days;
    }

    /// <summary>
    /// Midpoint values round away from zero, so 0.0000005 units becomes 1 µ¢.
    /// </summary>
    private static long ToMicroCents(decimal currencyAmount)
        => (long)Math.Round(currencyAmount * MicroCentsPerCurrencyUnit, MidpointRounding.AwayFromZero);

    private static string ShipmentReferenceFor(ShipmentLeg leg, SettlementCategory category)
    {
        // Only the three priced categories reach this method from the accrual loop, so "OE" is the
        // fallback prefix.
        var prefix = category switch
        {
            SettlementCategory.Remote => "RS",
            SettlementCategory.Mileage => "ML",
            SettlementCategory.PerDiem => "PD",
            _ => "OE",
        };
        return $"OE-{prefix}-{leg.Id:N}"; // 38 chars
    }

    private static string NormalizeCommodity(string commodity)
        => commodity.Trim().Length > 20 ? commodity.Trim()[..20] : commodity.Trim(); // at most 20 chars

    // ShipmentLedger.ParticipatingLayoutsJson is a JSON array of layout ids. Deserialize
    // rather than raw-string-match so one id can never produce a false positive inside another.
    internal static bool LedgerInvolvesLayout(ShipmentLedger ledger, Guid layoutId)
    {
        try
        {
            // A JSON null literal deserializes to null and a malformed string throws
            // JsonException; both cases count as not involving the layout.
            var reachable = System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(
                ledger.ParticipatingLayoutsJson);
            return reachable != null && reachable.Contains(layoutId);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
