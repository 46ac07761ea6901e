/*
 * Builds the rail-command list of rolling stock for the current tenant, ordered by road name and
 * then road number. It loads the tenant's undeleted rolling stock first. Their ids then drive the
 * queries for decoder speed profiles, photos and active consist membership, and each result
 * becomes a set or dictionary keyed by rolling stock id. The final projection reads those lookups
 * to set each DTO's flags and consist id.
 */
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.RailCommand;
using System.Linq;

namespace NorraTia.Application.Queries.RailCommand;

public class GetRcRollingStockQueryHandler : IQueryHandler<GetRcRollingStockQuery, List<RcRollingStockDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRcRollingStockQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<RcRollingStockDto>> HandleAsync(GetRcRollingStockQuery query, CancellationToken cancellationToken = default)
    {
        // One query per aggregate (four total) feeds in-memory lookups; the
        // projection below builds one DTO per rolling stock from them.
        var tenantId = _tenantService.CurrentTenantId;
        // Without a current tenant the handler returns an empty list before running any query, so
        // every later step can rely on tenantId.Value.
        if (tenantId == null) return new List<RcRollingStockDto>();

        var rollingStocks = await _context.RollingStocks
            .Where(rs => rs.OrganizationId == tenantId.Value && rs.DeletedAt == null)
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);

        // This id list feeds the Contains filter of each later query, so an empty list makes them
        // all match nothing.
        var rollingStockIds = rollingStocks.Select(rs => rs.Id).ToList();

        var decoderConfigs = await _context.DecoderConfigurations
            .Where(dc => rollingStockIds.Contains(dc.RollingStockId) && dc.DeletedAt == null)
            .Select(dc => new { dc.RollingStockId, HasSpeedProfile = dc.JmriSpeedProfileJson != null })
            .ToListAsync(cancellationToken);
        // A rolling stock counts as having a speed profile when any of its undeleted decoder
        // configurations has non-null profile JSON. Several such configurations collapse to one
        // entry in the set.
        var speedProfileLookup = decoderConfigs
            .Where(dc => dc.HasSpeedProfile)
            .Select(dc => dc.RollingStockId)
            .ToHashSet();

        // Server-evaluated and soft-delete filtered. The filter is on the
        // *photo's own* EntityId, not just EntityType.
        var photoRollingStockIds = await _context.Photos
            .Where(p => rollingStockIds.Contains(p.EntityId) && p.EntityType == "RollingStock" && p.DeletedAt == null)
            .Select(p => p.EntityId)
            .Distinct()
            .ToListAsync(cancellationToken);
        var hasPhotoSet = photoRollingStockIds.ToHashSet();

        // The first active consist-membership row per rolling stock; GroupBy
        // keeps the first match in query order.
        var memberships = await _context.LocomotiveConsistMembers
            .Where(m => rollingStockIds.Contains(m.RollingStockId) && m.DeletedAt == null)
            .Join(
                _context.LocomotiveConsists.Where(c => c.IsActive && c.DeletedAt == null),
                m => m.ConsistId,
                c => c.Id,
                (m, c) => new { m.RollingStockId, ConsistId = c.Id })
            .ToListAsync(cancellationToken);
        // Grouping before ToDictionary avoids a duplicate-key exception when one rolling stock
        // belongs to several active consists.
        var consistLookup = memberships
            .GroupBy(x => x.RollingStockId)
            .ToDictionary(g => g.Key, g => g.First().ConsistId);

        return rollingStocks.Select(rs =>
        {
            // TryParse leaves dccAddress at 0 when DccAddress is null or not numeric. For example,
            // "42" gives 42 and "3A" gives 0.
            _ = int.TryParse(rs.DccAddress, out var dccAddress);
            // Null values get defaults here: RoadNumber becomes an empty string and OdometerMiles
            // becomes 0. ActiveConsistId stays null when the stock has no active membership.
            return new RcRollingStockDto
            {
                Id = rs.Id,
                Name = rs.Name,
                RoadName = rs.RoadName,
                RoadNumber = rs.RoadNumber ?? string.Empty,
                DccAddress = dccAddress,
                RollingStockType = rs.Type.ToString(),
                Scale = rs.Scale,
                DecoderFamily = rs.DecoderBrand,
                DecoderModel = rs.DecoderModel,
                OdometerMiles = rs.OdometerMiles ?? 0,
                HasSpeedProfile = speedProfileLookup.Contains(rs.Id),
                HasPhoto = hasPhotoSet.Contains(rs.Id),
                ActiveConsistId = consistLookup.TryGetValue(rs.Id, out var consistId) ? consistId : null,
            };
        }).ToList();
    }
}
