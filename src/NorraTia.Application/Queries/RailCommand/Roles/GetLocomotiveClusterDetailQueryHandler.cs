/*
 * Builds a detail view of one rolling-stock unit in the current tenant. It runs three no-tracking
 * queries in sequence: the unit's identifying fields, its open or in-progress bad orders, and its
 * most recent maintenance records. Every query is filtered by organization and skips soft-deleted
 * rows. A summary sentence and suggested actions are then derived from the bad-order count and
 * severities. A missing tenant yields a successful null, while an unknown unit yields a failure.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

public class GetLocomotiveClusterDetailQueryHandler : IQueryHandler<GetLocomotiveClusterDetailQuery, Result<LocomotiveClusterDetailDto?>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLocomotiveClusterDetailQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<LocomotiveClusterDetailDto?>> HandleAsync(GetLocomotiveClusterDetailQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no tenant resolved this returns success with a null value, so callers must treat
        // null as "nothing to show", distinct from the "Unit not found" failure below.
        if (organizationId == Guid.Empty)
        {
            return Result<LocomotiveClusterDetailDto?>.Success(null);
        }

        // The organization filter makes a unit id from another tenant come back null, which is
        // then reported as not found.
        var rs = await _context.RollingStocks
            .AsNoTracking()
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null && r.Id == query.RollingStockId)
            .Select(r => new
            {
                r.Id,
                r.Type,
                r.ReportingMark,
                r.RoadNumber,
                r.ModelNumber,
                Class = r.Class,
                r.NumberOfAxles
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (rs is null)
        {
            return Result<LocomotiveClusterDetailDto?>.Failure("Unit not found");
        }

        // Only Open and InProgress count as active; this list feeds both the routing rows and the
        // severity counts below.
        var bads = await _context.BadOrders
            .AsNoTracking()
            .Where(b => b.OrganizationId == organizationId && b.DeletedAt == null &&
                        b.RollingStockId == query.RollingStockId &&
                        (b.Status == BadOrderStatus.Open || b.Status == BadOrderStatus.InProgress))
            .Select(b => new
            {
                BadOrderId = b.Id,
                b.LocationFound,
                b.RIPTrackAssignment,
                b.DefectCategory,
                b.DefectDescription,
                b.Status,
                b.Severity,
                b.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // The unit label comes from the routing query handler's helper, so both views format it
        // identically.
        var unitNumber = GetBadOrderRoutingQueryHandler.UnitNumber(rs.ReportingMark, rs.RoadNumber);
        // Falls back to Class when the model number is null, empty or whitespace.
        var model = string.IsNullOrWhiteSpace(rs.ModelNumber) ? rs.Class : rs.ModelNumber;

        // Sorting happens in memory after the query, oldest bad order first by creation time.
        var openBadOrders = bads
            .Select(b => new BadOrderRoutingDto
            {
                BadOrderId = b.BadOrderId,
                RollingStockId = query.RollingStockId,
                UnitNumber = unitNumber,
                FleetModel = model,
                FromLocation = b.LocationFound,
                ToShop = b.RIPTrackAssignment,
                DefectCategory = b.DefectCategory.ToString(),
                DefectDescription = b.DefectDescription,
                Status = b.Status.ToString(),
                Severity = b.Severity.ToString(),
                OpenedAt = b.CreatedAt
            })
            .OrderBy(b => b.OpenedAt)
            .ToList();

        // A zero or negative limit becomes 5, e.g. 0 gives 5 rows and 12 gives 12; no upper cap is
        // applied here.
        var historyLimit = query.HistoryLimit <= 0 ? 5 : query.HistoryLimit;
        // Records match on InventoryItemId against the rolling-stock id; the sort key falls back
        // from completed to scheduled to created date, so the newest-dated records come first
        // before Take trims them.
        var maintenanceHistory = await _context.MaintenanceRecords
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null && m.InventoryItemId == query.RollingStockId)
            .OrderByDescending(m => m.CompletedDate ?? m.ScheduledDate ?? m.CreatedAt)
            .Take(historyLimit)
            .Select(m => new MaintenanceHistoryRowDto
            {
                MaintenanceRecordId = m.Id,
                MaintenanceType = m.MaintenanceType.ToString(),
                Description = m.Description,
                Status = m.Status.ToString(),
                CompletedDate = m.CompletedDate,
                ScheduledDate = m.ScheduledDate,
                ActualCost = m.ActualCost
            })
            .ToListAsync(cancellationToken);

        // Counts both Critical and High; e.g. three active bad orders with one High gives 1 and
        // the message "1 critical/high-severity defect holding the unit out of service."
        var critical = bads.Count(b => b.Severity == BadOrderSeverity.Critical || b.Severity == BadOrderSeverity.High);
        string rootCause;
        // With active bad orders but none Critical or High, the total is used instead, e.g. two
        // such orders give "2 open defects pending shop routing."
        if (bads.Count == 0)
            rootCause = "No active bad orders — unit is available.";
        else if (critical > 0)
            rootCause = $"{critical} critical/high-severity defect{(critical == 1 ? "" : "s")} holding the unit out of service.";
        else
            rootCause = $"{bads.Count} open defect{(bads.Count == 1 ? "" : "s")} pending shop routing.";

        var actions = new List<string>();
        // The chosen actions depend only on whether any active bad order exists, not on its
        // severity.
        if (bads.Count > 0)
        {
            actions.Add("Route to shop");
            actions.Add("Authorize emergency repair");
            actions.Add("Open shop work order");
        }
        else
        {
            actions.Add("Set power assignment");
        }

        var dto = new LocomotiveClusterDetailDto
        {
            RollingStockId = rs.Id,
            UnitNumber = unitNumber,
            FleetModel = model,
            EquipmentType = rs.Type.ToString(),
            NumberOfAxles = rs.NumberOfAxles,
            OpenBadOrders = openBadOrders,
            MaintenanceHistory = maintenanceHistory,
            RootCause = rootCause,
            RecommendedActions = actions
        };

        return Result<LocomotiveClusterDetailDto?>.Success(dto);
    }
}
