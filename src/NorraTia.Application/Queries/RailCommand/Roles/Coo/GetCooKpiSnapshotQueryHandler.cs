/*
 * Builds the COO dashboard's six KPI tiles for the current tenant. Division cells from
 * CooDivisionReader are averaged into on-time and capacity figures, and their alert divisions are
 * counted. The newest financial row that has an operating ratio supplies that tile. Each tile gets
 * a text value and a Green/Amber/Red/Neutral band, and the last three are fixed formulas over the
 * first figures, flagged as derived and always banded Neutral.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

/// <summary>
/// Composite KPI executive snapshot for the COO dashboard. Six tiles -- On-Time,
/// Capacity, Operating Ratio (from the latest financial rollup, "—" when none),
/// Velocity, Dwell, Availability. On-Time/Capacity/OR are live; Velocity/Dwell/Availability
/// are derived proxies and are flagged as such on the tile.
/// </summary>
public class GetCooKpiSnapshotQueryHandler : IQueryHandler<GetCooKpiSnapshotQuery, Result<CooKpiSnapshotDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCooKpiSnapshotQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CooKpiSnapshotDto>> HandleAsync(GetCooKpiSnapshotQuery query, CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.CurrentTenantId;
        var cells = await CooDivisionReader.LoadAsync(_context, orgId, 24, cancellationToken);

        // Both averages are guarded because Average throws on an empty sequence; the 0 fallback is
        // never displayed, since the tiles then show a dash and band Neutral.
        decimal onTime = cells.Count > 0 ? Math.Round(cells.Average(d => d.OnTimePercent), 1) : 0m;
        decimal capacity = cells.Count > 0 ? Math.Round((decimal)cells.Average(d => d.CapacityUtilizationPct), 1) : 0m;
        // Only Alert divisions count, and this feeds the locomotive availability formula, e.g. 2
        // red of 10 gives 95 - 20 * 0.3 = 89%.
        int red = cells.Count(d => d.State == CooDivisionState.Alert);

        short? operatingRatioBp = null;
        // With no current tenant the lookup is skipped, so the ratio tile shows a dash and bands
        // Neutral.
        if (orgId is { } o)
        {
            // Rows with a null ratio are filtered out before ordering, so the newest row that has
            // a ratio wins; no match yields null.
            operatingRatioBp = await _context.RailroadFinancialState.AsNoTracking()
                .Where(f => f.OrganizationId == o && f.DeletedAt == null && f.OperatingRatioBasisPoints != null)
                .OrderByDescending(f => f.ClosedAt)
                .Select(f => f.OperatingRatioBasisPoints)
                .FirstOrDefaultAsync(cancellationToken);
        }

        var tiles = new List<CooKpiTileDto>
        {
            new("On-Time Composite", cells.Count > 0 ? $"{onTime:0.0}%" : "—", OnTimeBand(onTime, cells.Count), false, $"{cells.Count} divisions"),
            new("Capacity Util", cells.Count > 0 ? $"{capacity:0.0}%" : "—", CapacityBand(capacity, cells.Count), false, null),
            new("Operating Ratio", operatingRatioBp is { } bp ? $"{bp / 100m:0.0}%" : "—", OperatingRatioBand(operatingRatioBp), false, null),
            new("Network Velocity", cells.Count > 0 ? $"{ApproxVelocity(onTime):0.0} mph" : "—", "Neutral", true, null),
            new("Car Dwell", cells.Count > 0 ? $"{ApproxDwell(capacity):0.0} h" : "—", "Neutral", true, null),
            new("Loco Availability", cells.Count > 0 ? $"{ApproxLocoAvailability(red, cells.Count):0}%" : "—", "Neutral", true, null),
        };

        return Result<CooKpiSnapshotDto>.Success(new CooKpiSnapshotDto
        {
            OrganizationId = orgId ?? Guid.Empty,
            EraCode = query.EraCode,
            Tiles = tiles
        });
    }

    /// <summary>
    /// Higher is better: 85.0 is below 90 but reaches 80, so it bands Amber.
    /// </summary>
    private static string OnTimeBand(decimal onTime, int count) =>
        count == 0 ? "Neutral" : onTime >= 90 ? "Green" : onTime >= 80 ? "Amber" : "Red";

    /// <summary>
    /// Lower is better: 92.0 exceeds 85 but not 95, so it bands Amber.
    /// </summary>
    private static string CapacityBand(decimal capacity, int count) =>
        count == 0 ? "Neutral" : capacity <= 85 ? "Green" : capacity <= 95 ? "Amber" : "Red";

    private static string OperatingRatioBand(short? bp) =>
        bp is null ? "Neutral" : bp <= 6500 ? "Green" : bp <= 8000 ? "Amber" : "Red";

    // Velocity proxy: a smooth decline as on-time slips.
    private static decimal ApproxVelocity(decimal onTimeComposite) => 18.0m + (onTimeComposite / 10m);

    // Dwell proxy derived from capacity utilization.
    private static decimal ApproxDwell(decimal capacityComposite) => 12.0m + (capacityComposite / 5m);

    // Locomotive availability proxy from red-division proportion.
    private static decimal ApproxLocoAvailability(int redDivisions, int total) =>
        total == 0 ? 0m : Math.Round(95m - (redDivisions * 100m / Math.Max(total, 1)) * 0.3m, 0);
}
