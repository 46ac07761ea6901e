/*
 * Builds one network summary for the current tenant. It reads the division rows for the last 24
 * hours, averages their on-time and capacity figures and counts those in alert. It then reads the
 * tenant's layout count and latest operating ratio, and folds everything into a digest sentence on
 * the returned DTO. With no tenant, both reads are skipped and zero or null is used instead.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

/// <summary>
/// "Live Network State" — Chief Dispatcher (COO) screen-level summary.
/// Aggregates the divisions' service-quality data from the last 24 hours
/// into a single network state with attribution line + digest paragraph.
/// </summary>

public class GetCooNetworkStateQueryHandler : IQueryHandler<GetCooNetworkStateQuery, Result<CooNetworkStateDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCooNetworkStateQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CooNetworkStateDto>> HandleAsync(GetCooNetworkStateQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        var now = DateTime.UtcNow;

        // The 24 is the look-back window in hours; every figure below derives from the rows this
        // returns.
        var divisions = await CooDivisionReader.LoadAsync(_context, tenantId, 24, cancellationToken);

        var active = divisions.Count;
        // Both averages are guarded on count because Average throws on an empty sequence, and both
        // round to one decimal, so 91.24 and 92.37 give 91.8.
        var onTimeAvg = active > 0 ? Math.Round(divisions.Average(d => d.OnTimePercent), 1) : 0m;
        var capAvg = active > 0 ? Math.Round((decimal)divisions.Average(d => d.CapacityUtilizationPct), 1) : 0m;
        var activeAlerts = divisions.Count(d => d.State == CooDivisionState.Alert);

        // Layout count + financial state for the org's most recent period.
        int activeLayouts;
        short? orLatest;

        if (tenantId is { } org)
        {
            activeLayouts = await _context.Layouts.AsNoTracking()
                .Where(l => l.OrganizationId == org && l.DeletedAt == null)
                .CountAsync(cancellationToken);

            // Only non-deleted rows with a ratio set qualify, and the newest ClosedAt wins; with
            // no such row the result is null.
            orLatest = await _context.RailroadFinancialState.AsNoTracking()
                .Where(f => f.OrganizationId == org && f.DeletedAt == null
                            && f.OperatingRatioBasisPoints != null)
                .OrderByDescending(f => f.ClosedAt)
                .Select(f => f.OperatingRatioBasisPoints)
                .FirstOrDefaultAsync(cancellationToken);
        }
        else
        {
            activeLayouts = 0;
            orLatest = null;
        }

        // One alert reads "1 division in the red", and any higher count adds the plural s.
        var digestSignal = activeAlerts switch
        {
            0 => "All divisions inside tolerance.",
            _ => $"{activeAlerts} division{(activeAlerts == 1 ? "" : "s")} in the red — review the active-alert strip."
        };

        // Basis points divide by 100 into a percent, so 7250 reads "operating ratio 72.5%".
        var orSegment = orLatest is { } bp ? $"operating ratio {bp / 100.0m:0.0}%" : "operating ratio pending close";

        // When no divisions report, the digest omits every figure, the ratio included.
        var digest = active is 0
            ? "The network is quiet — no carriers reporting service-quality windows yet. Bring divisions online to populate the live picture."
            : $"{active} divisions reporting · on-time composite {onTimeAvg:0.0}% · capacity {capAvg:0.0}% · {orSegment}. {digestSignal}";

        var dto = new CooNetworkStateDto
        {
            OrganizationId = tenantId ?? Guid.Empty,
            EraCode = query.EraCode,
            AttributionLine = "Live Network State · Chief Dispatcher · auto-refreshed 30s",
            DigestParagraph = digest,
            ActiveCarriers = active,
            ActiveLayouts = activeLayouts,
            OnTimeCompositePct = onTimeAvg,
            CapacityUtilizationPct = capAvg,
            OperatingRatioBasisPoints = orLatest,
            LastRefreshUtc = now
        };

        return Result<CooNetworkStateDto>.Success(dto);
    }
}
