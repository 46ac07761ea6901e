using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Derives the settlement-pressure profile for a saved Layout definition.
/// Gathers the non-deleted settlement batches in which the tenant is the
/// counterparty, reads their line items, and groups the net amounts by the
/// organization that owns each batch. Leg count and aging come from the
/// shipment legs the line items point at.
/// </summary>
public class GetLayoutSettlementPressureQueryHandler
    : IQueryHandler<GetLayoutSettlementPressureQuery, Result<LayoutSettlementPressureDto>>
{
    // Net settlement-pressure thresholds, in micro-cents.
    private const long HighPressureMicroCents = 30_000_000L;
    private const long MediumPressureMicroCents = 10_000_000L;

    // Aging-car thresholds: 0 -> Low, 1-2 -> Medium, 3+ -> High.
    private const int HighAgingCarCount = 3;
    private const int MediumAgingCarCount = 1;

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutSettlementPressureQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<LayoutSettlementPressureDto>> HandleAsync(
        GetLayoutSettlementPressureQuery query,
        CancellationToken cancellationToken = default)
    {
        if (query.LayoutId == Guid.Empty)
            return Result<LayoutSettlementPressureDto>.Failure("LayoutId is required");

        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;

        var empty = new LayoutSettlementPressureDto(
            query.LayoutId,
            TotalNetPressureMicroCents: 0L,
            ForeignCarsAging: 0,
            OldestForeignCarAgeDays: 0,
            PressureLevel: PressureLevel.Low,
            Counterparties: Array.Empty<SettlementPressureCounterpartyDto>());

        // Bail before the pipeline when tenant scoping is absent - never read the
        // org-scoped tables without a tenant.
        if (tenantId == null || tenantId == Guid.Empty)
            return Result<LayoutSettlementPressureDto>.Success(empty);

        // 1. Settlement batches in which the tenant is the counterparty.
        var batches = await _context.IssSettlementBatches
            .IgnoreQueryFilters()
            .Where(b => b.DeletedAt == null
                        && b.CounterpartyOrganizationId == tenantId.Value
                        && (b.BatchStatus == NorraTia.Domain.Entities.IssBatchStatus.Drafted
                            || b.BatchStatus == NorraTia.Domain.Entities.IssBatchStatus.Submitted
                            || b.BatchStatus == NorraTia.Domain.Entities.IssBatchStatus.Cleared))
            .ToListAsync(cancellationToken);
        if (batches.Count == 0)
            return Result<LayoutSettlementPressureDto>.Success(empty);

        var batchIds = batches.Select(b => b.Id).ToList();

        // 2. Line items attributed to those batches, with the owning org of
        //    each batch.
        var ownerByBatch = batches.ToDictionary(b => b.Id, b => b.OrganizationId);
        var lineRows = await _context.IssSettlementLineItems
            .IgnoreQueryFilters()
            .Where(l => l.DeletedAt == null
                        && batchIds.Contains(l.IssSettlementBatchId)
                        && (l.Category == SettlementCategory.InterchangeFee
                            || l.Category == SettlementCategory.Accrual))
            .Select(l => new
            {
                l.IssSettlementBatchId,
                l.NetAmountMicroCents,
                l.ShipmentLegId
            })
            .ToListAsync(cancellationToken);
        if (lineRows.Count == 0)
            return Result<LayoutSettlementPressureDto>.Success(empty);

        var legIds = lineRows
            .Where(l => l.ShipmentLegId.HasValue)
            .Select(l => l.ShipmentLegId!.Value)
            .Distinct()
            .ToList();

        // 3. Legs + per-leg aging (asOf = latest scheduled leg end date, or now
        //    when there are no legs).
        var legRows = await _context.ShipmentLegs
            .IgnoreQueryFilters()
            .Where(l => legIds.Contains(l.Id))
            .Select(l => new { l.Id, l.ScheduledStartSimDate, l.ScheduledEndSimDate })
            .ToListAsync(cancellationToken);

        var asOf = legRows.Count > 0
            ? legRows.Max(l => l.ScheduledEndSimDate)
            : DateTime.UtcNow;
        var agingCarCount = legRows.Count > 0
            ? (int)Math.Floor(legRows.Max(l => (asOf - l.ScheduledStartSimDate).TotalDays))
            : 0;
        var legCount = legRows.Count;

        // 4. Group by the organization that owns the attributing batch.
        var counterparties = lineRows
            .GroupBy(l => ownerByBatch[l.IssSettlementBatchId])
            .Select(g => new SettlementPressureCounterpartyDto(
                g.Key,
                g.Sum(x => x.NetAmountMicroCents),
                g.Select(x => x.ShipmentLegId).Where(x => x.HasValue).Distinct().Count()))
            .OrderByDescending(c => c.NetPressureMicroCents)
            .ToList();

        var netPressure = counterparties.Sum(c => c.NetPressureMicroCents);

        var level = DerivePressureLevel(netPressure, agingCarCount);

        return Result<LayoutSettlementPressureDto>.Success(new LayoutSettlementPressureDto(
            query.LayoutId,
            TotalNetPressureMicroCents: netPressure,
            ForeignCarsAging: legCount,
            OldestForeignCarAgeDays: agingCarCount,
            PressureLevel: level,
            Counterparties: counterparties));
    }

    private static PressureLevel DerivePressureLevel(long totalNetMicroCents, int agingCars)
    {
        if (totalNetMicroCents >= HighPressureMicroCents || agingCars >= HighAgingCarCount)
            return PressureLevel.High;
        if (totalNetMicroCents >= MediumPressureMicroCents || agingCars >= MediumAgingCarCount)
            return PressureLevel.Medium;
        return PressureLevel.Low;
    }
}
