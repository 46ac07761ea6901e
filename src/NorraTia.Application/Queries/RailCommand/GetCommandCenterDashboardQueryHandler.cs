/*
 * Builds the rail command dashboard for the current tenant's organization. It loads that
 * organization's non-deleted rolling stock once as a slim projection and computes every fleet
 * count and the recently operated list in memory from that one list. A second query loads the
 * non-deleted trains with their consist sizes, sorted by name. When there is no current tenant, it
 * returns a default dashboard without touching the database.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetCommandCenterDashboardQueryHandler : IQueryHandler<GetCommandCenterDashboardQuery, CommandCenterDashboardDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCommandCenterDashboardQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<CommandCenterDashboardDto> HandleAsync(GetCommandCenterDashboardQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant, the method returns before any query runs, so no data from any
        // organization is read.
        if (!tenantId.HasValue)
            return new CommandCenterDashboardDto();

        var orgId = tenantId.Value;

        // The list is materialized once, so all counts below run in memory over the same snapshot
        // rather than as separate database queries.
        var rollingStockAll = await _context.RollingStocks
            .Where(r => r.OrganizationId == orgId && r.DeletedAt == null)
            .Select(r => new
            {
                r.Id,
                r.Type,
                r.DccAddress,
                r.OperationalStatus,
                r.LastOperatedAt,
                r.RoadName,
                r.RoadNumber,
                r.ReportingMark,
                r.Name
            })
            .ToListAsync(cancellationToken);

        var fleetCount = rollingStockAll.Count;
        var locomotiveCount = rollingStockAll.Count(r => IsLocomotive(r.Type));
        var withDccCount = rollingStockAll.Count(r => !string.IsNullOrEmpty(r.DccAddress));
        // A null or empty status counts as Active, so such a record is included in ActiveCount and
        // never in MaintenanceCount.
        var activeCount = rollingStockAll.Count(r => r.OperationalStatus == "Active" || string.IsNullOrEmpty(r.OperationalStatus));
        var maintenanceCount = rollingStockAll.Count(r => r.OperationalStatus == "Maintenance");

        // For example, mark "ABC" and number "12" display as "ABC 12". If either is missing, Name
        // is used, then RoadName, then "Unknown". The null filter guarantees that the Value read
        // below has a value.
        var recentlyOperated = rollingStockAll
            .Where(r => r.LastOperatedAt != null)
            .OrderByDescending(r => r.LastOperatedAt)
            .Take(5)
            .Select(r => new RecentlyOperatedItemDto
            {
                Id = r.Id,
                DisplayName = string.IsNullOrEmpty(r.ReportingMark) || string.IsNullOrEmpty(r.RoadNumber)
                    ? (string.IsNullOrEmpty(r.Name) ? r.RoadName ?? "Unknown" : r.Name)
                    : $"{r.ReportingMark} {r.RoadNumber}",
                Type = r.Type,
                LastOperated = r.LastOperatedAt!.Value
            })
            .ToList();

        // ConsistCount counts only consist entries that are not soft-deleted. TrainCount is later
        // taken from this list's length.
        var trainsQuery = await _context.Trains
            .Include(t => t.Consist)
            .Where(t => t.OrganizationId == orgId && t.DeletedAt == null)
            .Select(t => new CommandCenterTrainDto
            {
                Id = t.Id,
                Name = t.Name,
                Symbol = t.Symbol,
                DccAddress = t.DccAddress,
                ConsistCount = t.Consist.Count(c => c.DeletedAt == null),
                TrainType = t.TrainType
            })
            .OrderBy(t => t.Name)
            .ToListAsync(cancellationToken);

        return new CommandCenterDashboardDto
        {
            FleetCount = fleetCount,
            LocomotiveCount = locomotiveCount,
            WithDccCount = withDccCount,
            ActiveCount = activeCount,
            MaintenanceCount = maintenanceCount,
            TrainCount = trainsQuery.Count,
            RecentlyOperated = recentlyOperated,
            Trains = trainsQuery
        };
    }

    /// <summary>
    /// Only these four enum values count as locomotives.
    /// </summary>
    private static bool IsLocomotive(RollingStockType type) =>
        type == RollingStockType.Locomotive ||
        type == RollingStockType.DieselLocomotive ||
        type == RollingStockType.ElectricLocomotive ||
        type == RollingStockType.SteamLocomotive;
}
