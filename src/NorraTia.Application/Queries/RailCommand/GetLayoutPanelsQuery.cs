/*
 * Returns the switchboard panels of one layout for the current tenant, sorted by Index. The
 * handler takes the tenant from ITenantService and filters SwitchboardPanels by both layout and
 * organization. It projects each row into a LayoutPanelDto inside the database query and wraps the
 * list with the requested LayoutId.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public record GetLayoutPanelsQuery(Guid LayoutId) : IQuery<LayoutPanelsResponseDto>;

public record LayoutPanelsResponseDto
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers get an empty Panels rather than null when no tenant is
    /// set.
    /// </summary>
    public List<LayoutPanelDto> Panels { get; init; } = new();
}

public record LayoutPanelDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Index { get; init; }
    public int GridWidth { get; init; }
    public int GridHeight { get; init; }
    public int CellSize { get; init; }
    public int MinCol { get; init; }
    public int MinRow { get; init; }
}

public class GetLayoutPanelsQueryHandler : IQueryHandler<GetLayoutPanelsQuery, LayoutPanelsResponseDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutPanelsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<LayoutPanelsResponseDto> HandleAsync(GetLayoutPanelsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant, the layout id is echoed back with no panels instead of null.
        if (!tenantId.HasValue) return new LayoutPanelsResponseDto { LayoutId = query.LayoutId };

        var panels = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == query.LayoutId && p.OrganizationId == tenantId.Value)
            .OrderBy(p => p.Index)
            .Select(p => new LayoutPanelDto
            {
                Id = p.Id,
                Name = p.Name,
                Index = p.Index,
                GridWidth = p.GridWidth,
                GridHeight = p.GridHeight,
                CellSize = p.CellSize,
                MinCol = p.MinCol,
                MinRow = p.MinRow,
            })
            .ToListAsync(cancellationToken);

        // A layout that is unknown or belongs to another organization also yields an empty Panels
        // list, not an error.
        return new LayoutPanelsResponseDto { LayoutId = query.LayoutId, Panels = panels };
    }
}
