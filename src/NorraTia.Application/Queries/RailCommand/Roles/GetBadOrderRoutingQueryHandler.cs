/*
 * Returns the current tenant's open or in-repair bad orders as routing rows, ordered most severe
 * first. The tenant id scopes a database join of bad orders to their rolling stock. The optional
 * locomotive filter then runs in memory. Each row is projected into a DTO with a composed unit
 * number and a fleet model fallback. The rows are sorted by SeverityRank, with ties broken by
 * oldest opening time.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

public class GetBadOrderRoutingQueryHandler
    : IQueryHandler<GetBadOrderRoutingQuery, Result<IReadOnlyList<BadOrderRoutingDto>>>
{
    /// <summary>
    /// Types kept when LocomotivesOnly is set; rolling stock of any other type is dropped by that
    /// filter.
    /// </summary>
    private static readonly RollingStockType[] LocomotiveTypes = new[]
    {
        RollingStockType.DieselLocomotive,
        RollingStockType.ElectricLocomotive
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetBadOrderRoutingQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<BadOrderRoutingDto>>> HandleAsync(GetBadOrderRoutingQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // A missing tenant yields a successful empty list without touching the database, not a
        // failure.
        if (organizationId == Guid.Empty)
        {
            return Result<IReadOnlyList<BadOrderRoutingDto>>.Success(Array.Empty<BadOrderRoutingDto>());
        }

        // Both sides are limited to the same organization and to undeleted rows, so the inner join
        // drops bad orders whose rolling stock is deleted or missing.
        var orders = await _context.BadOrders.AsNoTracking()
            .Where(b => b.OrganizationId == organizationId
                     && b.DeletedAt == null
                     && (b.Status == BadOrderStatus.Open || b.Status == BadOrderStatus.InRepair))
            .Join(_context.RollingStocks.AsNoTracking()
                    .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null),
                  b => b.RollingStockId,
                  r => r.Id,
                  (b, r) => new
                  {
                      BadOrderId = b.Id,
                      b.RollingStockId,
                      r.Type,
                      r.ReportingMark,
                      r.RoadNumber,
                      r.ModelNumber,
                      r.Class,
                      b.LocationFound,
                      b.RIPTrackAssignment,
                      b.DefectCategory,
                      b.DefectDescription,
                      b.Status,
                      b.Severity,
                      b.CreatedAt
                  })
            .ToListAsync(cancellationToken);

        // This runs after ToListAsync, so every matching row is fetched before non-locomotives are
        // removed.
        if (query.LocomotivesOnly)
        {
            orders = orders.Where(x => LocomotiveTypes.Contains(x.Type)).ToList();
        }

        // Severity is sorted through its enum name string, so SeverityRank must match the names
        // ToString produces.
        var items = orders
            .Select(x => new BadOrderRoutingDto
            {
                BadOrderId = x.BadOrderId,
                RollingStockId = x.RollingStockId,
                UnitNumber = UnitNumber(x.ReportingMark, x.RoadNumber),
                FleetModel = string.IsNullOrWhiteSpace(x.ModelNumber) ? x.Class : x.ModelNumber,
                FromLocation = x.LocationFound,
                ToShop = x.RIPTrackAssignment,
                DefectCategory = x.DefectCategory.ToString(),
                DefectDescription = x.DefectDescription,
                Status = x.Status.ToString(),
                Severity = x.Severity.ToString(),
                OpenedAt = x.CreatedAt
            })
            .OrderByDescending(d => SeverityRank(d.Severity))
            .ThenBy(d => d.OpenedAt)
            .ToList();

        return Result<IReadOnlyList<BadOrderRoutingDto>>.Success(items);
    }

    /// <summary>
    /// "ABC" and "123" give "ABC 123"; a null mark with "123" gives "123" after Trim; a blank road
    /// number returns the mark unchanged and untrimmed.
    /// </summary>
    internal static string UnitNumber(string reportingMark, string roadNumber)
    {
        if (!string.IsNullOrWhiteSpace(roadNumber))
        {
            return (reportingMark + " " + roadNumber).Trim();
        }

        return reportingMark;
    }

    /// <summary>
    /// Any name not listed ranks 0 and sorts after Medium.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "Critical" => 3,
        "High" => 2,
        "Medium" => 1,
        _ => 0
    };
}
