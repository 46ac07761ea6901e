/*
 * Loads one interlocking route by id and returns it as a DTO with interlocking, signal and turnout
 * names, or null. Ownership is checked through the route's interlocking: the route is returned
 * only if that interlocking belongs to the current tenant and is not deleted. Names are gathered
 * into dictionaries keyed by id and passed to ListInterlockingRoutesQueryHandler.MapToDto. The
 * turnout settings are then rebuilt with names.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetInterlockingRouteByIdQuery : IQuery<InterlockingRouteDto?>
{
    public Guid RouteId { get; set; }
}

public class GetInterlockingRouteByIdQueryHandler 
    : IQueryHandler<GetInterlockingRouteByIdQuery, InterlockingRouteDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetInterlockingRouteByIdQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<InterlockingRouteDto?> HandleAsync(
        GetInterlockingRouteByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return null;

        var route = await _context.InterlockingRoutes
            .FirstOrDefaultAsync(r => r.Id == query.RouteId && r.DeletedAt == null, cancellationToken);

        if (route == null)
            return null;

        // Fetch interlocking name
        var interlocking = await _context.Interlockings
            .FirstOrDefaultAsync(i => i.Id == route.InterlockingId 
                && i.OrganizationId == tenantId.Value 
                && i.DeletedAt == null, cancellationToken);

        if (interlocking == null)
            return null;

        // MapToDto takes dictionaries keyed by id, so the single interlocking name is wrapped in a
        // one-entry dictionary.
        var interlockingNames = new Dictionary<Guid, string>
        {
            { interlocking.Id, interlocking.Name }
        };

        // Fetch signal node names
        var signalIds = new List<Guid> { route.EntranceSignalId };
        // The exit signal is optional, so the lookup holds one or two ids.
        if (route.ExitSignalId.HasValue) signalIds.Add(route.ExitSignalId.Value);
        
        // A node with a null Name maps to "Signal"; a deleted or missing node is simply absent
        // from the dictionary.
        var signalNodeNames = await _context.LayoutGraphNodes
            .Where(n => signalIds.Contains(n.Id) && n.DeletedAt == null)
            .ToDictionaryAsync(n => n.Id, n => n.Name ?? "Signal", cancellationToken);

        var dto = ListInterlockingRoutesQueryHandler.MapToDto(route, interlockingNames, signalNodeNames);
        
        // Populate turnout settings with names
        var turnoutIds = dto.TurnoutSettings.Select(t => t.TurnoutId).ToList();
        // Skipped when the route sets no turnouts, which saves a query.
        if (turnoutIds.Count > 0)
        {
            var turnoutNames = await _context.LayoutGraphNodes
                .Where(n => turnoutIds.Contains(n.Id) && n.DeletedAt == null)
                .ToDictionaryAsync(n => n.Id, n => n.Name ?? "Turnout", cancellationToken);

            // The DTO is a record, so with yields a copy whose turnout list carries names. A null
            // node Name gives "Turnout", and a deleted or missing node gives a null TurnoutName.
            dto = dto with 
            { 
                TurnoutSettings = dto.TurnoutSettings.Select(t => new RouteTurnoutSettingDto
                {
                    TurnoutId = t.TurnoutId,
                    TurnoutName = turnoutNames.TryGetValue(t.TurnoutId, out var name) ? name : null,
                    Position = t.Position
                }).ToList() 
            };
        }

        return dto;
    }
}
