/*
 * Builds a per-model health summary of one tenant's rolling stock. It loads the tenant's units,
 * optionally narrowed to locomotive types, then separately loads the IDs of units with open bad
 * orders created in the last 30 days. The two lists are matched in memory through a hash set.
 * Units are grouped by a label from ModelLabel plus their type, and each group gets its unit,
 * available and bad-ordered counts and a rounded availability percentage. The list is sorted with
 * the most bad-ordered first, then by unit count, then by name.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>Role #6 — Fleet Manager.</summary>
public record GetFleetHealthQuery : IQuery<Result<IReadOnlyList<FleetModelHealthDto>>>
{
    /// <summary>True → locomotives only; false (default) → all equipment.</summary>
    public bool LocomotivesOnly { get; init; }
}

/// <summary>
/// Groups a tenant's inventory by equipment model (model number, else class)
/// and computes availability, 30-day bad-ordered frequency, and fleet share.
/// "Bad ordered" = an open bad order (neither repaired nor cancelled) reported in the last 30 days.
/// </summary>
public class GetFleetHealthQueryHandler
    : IQueryHandler<GetFleetHealthQuery, Result<IReadOnlyList<FleetModelHealthDto>>>
{
    private static readonly RollingStockType[] LocomotiveTypes =
    {
        RollingStockType.ElectricLocomotive, RollingStockType.DieselLocomotive
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetFleetHealthQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<FleetModelHealthDto>>> HandleAsync(
        GetFleetHealthQuery query, CancellationToken cancellationToken = default)
    {
        // A missing tenant becomes Guid.Empty, so one check rejects both cases before any query
        // runs.
        var organizationId = _tenantService.CurrentTenantId ?? Guid.Empty;
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<FleetModelHealthDto>>.Failure("Organization not found.", ErrorCodes.PermissionDenied);

        var since = DateTime.UtcNow.AddDays(-30);

        var unitsQuery = _context.RollingStocks.AsNoTracking()
            .Where(r => r.OrganizationId == organizationId);
        if (query.LocomotivesOnly)
            unitsQuery = unitsQuery.Where(r => LocomotiveTypes.Contains(r.Type));

        var units = await unitsQuery
            .Select(r => new { r.Id, r.Type, r.ModelNumber, r.Class })
            .ToListAsync(cancellationToken);

        // Several open bad orders for one unit give repeated IDs here; the hash set below
        // collapses them so each unit counts once.
        var badIds = await _context.BadOrders.AsNoTracking()
            .Where(d => d.OrganizationId == organizationId
                        && d.Status != BadOrderStatus.Repaired && d.Status != BadOrderStatus.Cancelled
                        && d.CreatedAt >= since)
            .Select(d => d.RollingStockId)
            .ToListAsync(cancellationToken);
        var badSet = badIds.ToHashSet();

        // Type is part of the key, so a label shared by two equipment types forms two separate
        // groups.
        var groups = units
            .GroupBy(r => new { Model = ModelLabel(r.ModelNumber, r.Class, r.Type), EquipmentType = r.Type.ToString() });

        var models = groups.Select(g =>
        {
            var total = g.Count();
            var bad = g.Count(r => badSet.Contains(r.Id));
            var available = total - bad;
            // Math.Round uses banker's rounding by default: 3 bad of 8 gives 500/8 = 62.5, which
            // rounds to 62.
            var pct = total == 0 ? 0 : (int)Math.Round(100.0 * available / total);
            return new FleetModelHealthDto
            {
                ModelName = g.Key.Model,
                EquipmentType = g.Key.EquipmentType,
                UnitCount = total,
                AvailableCount = available,
                BadOrderedCount = bad,
                AvailabilityPct = pct
            };
        })
        .OrderByDescending(m => m.BadOrderedCount)
        .ThenByDescending(m => m.UnitCount)
        .ThenBy(m => m.ModelName)
        .ToList();

        return Result<IReadOnlyList<FleetModelHealthDto>>.Success(models);
    }

    /// <summary>
    /// Falls back from the trimmed model number to the trimmed class to the type name, so every
    /// unit gets a non-blank label.
    /// </summary>
    private static string ModelLabel(string? model, string? cls, RollingStockType type)
    {
        if (!string.IsNullOrWhiteSpace(model)) return model.Trim();
        if (!string.IsNullOrWhiteSpace(cls)) return cls.Trim();
        return type.ToString();
    }
}
