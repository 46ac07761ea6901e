/*
 * Computes mechanical-fleet KPIs for the current tenant from three reads: active rolling stock,
 * open or under-repair bad orders, and overdue inspection schedules. Fleet and defect rows are
 * loaded as small projections and combined in memory, while overdue inspections are counted in the
 * database. Locomotive availability and the car bad-order share are each mapped to a Green, Amber
 * or Red band for the returned DTO.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// KPI aggregation over fleet, defect and maintenance tables.
/// </summary>
public class GetVpMechanicalDashboardKpisQueryHandler : IQueryHandler<GetVpMechanicalDashboardKpisQuery, Result<VpMechanicalKpisDto>>
{
    /// <summary>
    /// Availability at or above this percentage is Green; from 75 up to it is Amber; below 75 is
    /// Red.
    /// </summary>
    private const decimal AvailabilityTarget = 85m;
    /// <summary>
    /// A car bad-order share at or below this percentage is Green; up to 10 is Amber; above 10 is
    /// Red.
    /// </summary>
    private const decimal BadOrderTarget     = 5m;

    /// <summary>
    /// Active stock whose type is in neither this array nor the car array counts only toward
    /// FleetCount.
    /// </summary>
    private static readonly RollingStockType[] LocomotiveTypes =
        { RollingStockType.Locomotive, RollingStockType.MotorCar, RollingStockType.TestCar };

    private static readonly RollingStockType[] CarTypes =
        { RollingStockType.FreightCar, RollingStockType.PassengerCar, RollingStockType.Caboose, RollingStockType.FlatCar, RollingStockType.Gondola, RollingStockType.Hopper, RollingStockType.BoxCar, RollingStockType.Tank, RollingStockType.Refrigerator, RollingStockType.Centerbeam };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetVpMechanicalDashboardKpisQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context       = context;
        _tenantService = tenantService;
    }

    public async Task<Result<VpMechanicalKpisDto>> HandleAsync(GetVpMechanicalDashboardKpisQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no tenant, the call still succeeds, returning a DTO with only EraCode set.
        if (organizationId == Guid.Empty)
            return Result<VpMechanicalKpisDto>.Success(new VpMechanicalKpisDto { EraCode = query.EraCode });

        // 1) Fleet — pull (Id, Type) once and partition client-side.
        var rolling = await _context.RollingStocks.AsNoTracking()
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null && r.Status == RollingStockStatus.Active)
            .Select(r => new { r.Id, r.Type })
            .ToListAsync(cancellationToken);

        // Hash sets keep the membership checks against defect stock ids cheap.
        var locoIds = rolling.Where(r => LocomotiveTypes.Contains(r.Type)).Select(r => r.Id).ToHashSet();
        var carIds  = rolling.Where(r => CarTypes.Contains(r.Type)).Select(r => r.Id).ToHashSet();

        // 2) Defects — Open + UnderRepair only.
        var defects = await _context.BadOrders.AsNoTracking()
            .Where(b => b.OrganizationId == organizationId && b.DeletedAt == null
                     && (b.Status == BadOrderStatus.Open || b.Status == BadOrderStatus.UnderRepair))
            .Select(b => new { b.RollingStockId, b.Severity, b.LocationFound, b.RIPTrackAssignment })
            .ToListAsync(cancellationToken);

        // A unit with several open defects counts once, so availability reflects units down, not
        // defect rows.
        var defectStockIds = defects.Select(b => b.RollingStockId).ToHashSet();
        var locosDown  = defectStockIds.Count(locoIds.Contains);
        var carsInDefect = defectStockIds.Count(carIds.Contains);

        // With no locomotives the result is 100 rather than a division by zero. Example: 20
        // locomotives with 3 distinct ones in defect gives 100*17/20 = 85.0, which is Green.
        var locoAvail = locoIds.Count == 0
            ? 100m
            : Math.Round(100m * (locoIds.Count - locosDown) / locoIds.Count, 1);

        // With no cars the share is 0. Example: 12 defective out of 200 cars gives 6.0, which is
        // Amber.
        var carBadPct = carIds.Count == 0
            ? 0m
            : Math.Round(100m * carsInDefect / carIds.Count, 1);

        // This counts defect rows, so one unit with two Critical or Red defects adds 2.
        var criticalCount = defects.Count(b => b.Severity == BadOrderSeverity.Critical || b.Severity == BadOrderSeverity.Red);

        // The RIP track assignment wins over the found location whenever it is non-null, even if
        // blank, in which case the row is dropped without falling back. Names are trimmed and
        // compared case-insensitively, so "Shop A" and "shop a " count once.
        var activeShops = defects
            .Select(b => b.RIPTrackAssignment ?? b.LocationFound)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        // 3) Overdue inspections.
        var now = DateTime.UtcNow;
        // Schedules with no due date are excluded. A schedule due exactly now is not yet overdue.
        var overdue = await _context.InspectionSchedules.AsNoTracking()
            .CountAsync(s => s.OrganizationId == organizationId
                     && s.DeletedAt == null
                     && s.IsActive
                     && s.NextDueDate != null
                     && s.NextDueDate < (DateTime?)now, cancellationToken);

        // ActiveBadOrders is the number of defect rows, not distinct units.
        return Result<VpMechanicalKpisDto>.Success(new VpMechanicalKpisDto
        {
            EraCode                 = query.EraCode,
            LocomotiveAvailabilityPct = locoAvail,
            AvailabilityBand          = locoAvail >= AvailabilityTarget ? "Green"
                                      : locoAvail >= 75m ? "Amber" : "Red",
            BadOrderCarPct          = carBadPct,
            BadOrderBand            = carBadPct <= BadOrderTarget ? "Green"
                                      : carBadPct <= 10m ? "Amber" : "Red",
            ActiveBadOrders         = defects.Count,
            CriticalBadOrders       = criticalCount,
            ShopsInPlay             = activeShops,
            OverdueInspections      = overdue,
            FleetCount              = rolling.Count
        });
    }
}
