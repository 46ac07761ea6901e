/*
 * Builds the list of the current tenant's non-deleted layouts, each with summary counts and flags.
 * It first loads the layouts, then runs one grouped query per child table (graph nodes, graph
 * edges, power districts) and one distinct query over hardware bindings. Each of those queries is
 * limited to the loaded layout ids, the same tenant and non-deleted rows. The results are merged
 * in memory into one RcLayoutDto per layout, in the order the layouts were loaded.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetRcLayoutsQueryHandler : IQueryHandler<GetRcLayoutsQuery, List<RcLayoutDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRcLayoutsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<RcLayoutDto>> HandleAsync(GetRcLayoutsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Without a current tenant nothing is queried and an empty list is returned.
        if (!tenantId.HasValue) return new List<RcLayoutDto>();

        // Layouts are per-org only.
        var layouts = await _context.Layouts
            .Where(l => l.OrganizationId == tenantId.Value && l.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // No layouts means no ids to filter on, so the four child queries are skipped.
        if (layouts.Count == 0) return new List<RcLayoutDto>();

        // This id list becomes the Contains filter in each of the following queries.
        var layoutIds = layouts.Select(l => l.Id).ToList();

        // Aggregate per-layout counts in single query each — avoids N+1 across children.
        var nodeCounts = await _context.LayoutGraphNodes
            .Where(n => layoutIds.Contains(n.LayoutId) && n.OrganizationId == tenantId.Value && n.DeletedAt == null)
            .GroupBy(n => n.LayoutId)
            .Select(g => new { LayoutId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.LayoutId, x => x.Count, cancellationToken);

        var edgeCounts = await _context.LayoutGraphEdges
            .Where(e => layoutIds.Contains(e.LayoutId) && e.OrganizationId == tenantId.Value && e.DeletedAt == null)
            .GroupBy(e => e.LayoutId)
            .Select(g => new { LayoutId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.LayoutId, x => x.Count, cancellationToken);

        var districtCounts = await _context.PowerDistricts
            .Where(d => layoutIds.Contains(d.LayoutId) && d.OrganizationId == tenantId.Value && d.DeletedAt == null)
            .GroupBy(d => d.LayoutId)
            .Select(g => new { LayoutId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.LayoutId, x => x.Count, cancellationToken);

        // Only whether a layout has any binding matters, so distinct layout ids are fetched
        // instead of counts.
        var hardwareSet = await _context.HardwareBindings
            .Where(h => layoutIds.Contains(h.LayoutId) && h.OrganizationId == tenantId.Value && h.DeletedAt == null)
            .Select(h => h.LayoutId)
            .Distinct()
            .ToListAsync(cancellationToken);

        var hardwareIds = new HashSet<Guid>(hardwareSet);

        // A layout with no matching children has no entry in that dictionary, so GetValueOrDefault
        // yields 0; for example, a layout with edges but no nodes gets NodeCount 0.
        return layouts.Select(l => new RcLayoutDto
        {
            Id = l.Id,
            Name = l.Name,
            Scale = l.Scale,
            NodeCount = nodeCounts.GetValueOrDefault(l.Id, 0),
            EdgeCount = edgeCounts.GetValueOrDefault(l.Id, 0),
            PowerDistrictCount = districtCounts.GetValueOrDefault(l.Id, 0),
            HasSignalingRules = !string.IsNullOrEmpty(l.DefaultSignalingSystemCode),
            HasHardwareMap = hardwareIds.Contains(l.Id),
            HasAutomation = false,
        }).ToList();
    }
}
