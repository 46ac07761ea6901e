using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

// Detects "same turnout, opposing position" conflicts between routes within one interlocking.
// Only turnouts named in BOTH routes' TurnoutSettings with differing positions count as conflicts.
public class DetectRouteConflictsQueryHandler : IQueryHandler<DetectRouteConflictsQuery, RouteConflictResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DetectRouteConflictsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RouteConflictResult> HandleAsync(
        DetectRouteConflictsQuery query,
        CancellationToken cancellationToken = default)
    {
        // The tenant is checked through the route's parent interlocking because the route query
        // itself is not filtered by organization.
        Guid? tenantId = _tenantService.CurrentTenantId;
        if (tenantId is null)
        {
            // No authenticated tenant context — return empty rather than cross-tenant data.
            return new RouteConflictResult { RouteId = query.RouteId };
        }

        var route = await _context.InterlockingRoutes
            .FirstOrDefaultAsync(r => r.Id == query.RouteId && r.DeletedAt == null, cancellationToken);

        if (route == null)
        {
            return new RouteConflictResult { RouteId = query.RouteId };
        }

        // Tenant guard: the route's parent IXL must belong to the caller's organization.
        bool authorized = await _context.Interlockings
            .AnyAsync(x => x.Id == route.InterlockingId
                && x.OrganizationId == tenantId.Value
                && x.DeletedAt == null, cancellationToken);

        if (!authorized)
        {
            return new RouteConflictResult { RouteId = query.RouteId };
        }

        var thisSettings = ParseTurnoutSettings(route.TurnoutSettings);
        // A route with no parseable settings cannot conflict, so the query for the other routes is
        // skipped.
        if (thisSettings.Count == 0)
        {
            return new RouteConflictResult { RouteId = query.RouteId };
        }

        // Scope is the INTERLOCKING: all other non-deleted routes of the same IXL.
        var otherRoutes = await _context.InterlockingRoutes
            .Where(r => r.InterlockingId == route.InterlockingId
                && r.Id != route.Id
                && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Find conflicting routes (differing positions on shared turnouts)
        var conflictingPairs = new List<ConflictingRoutePair>();
        foreach (var otherRoute in otherRoutes)
        {
            // A sibling with malformed or empty settings parses to an empty map and so never
            // conflicts.
            var otherSettings = ParseTurnoutSettings(otherRoute.TurnoutSettings);
            var sharedConflictPositions = new List<Guid>();

            // Compare turnout-by-turnout — array indices are arbitrary so two routes
            // could number their settings entries differently.
            foreach (var (turnoutId, thisPosition) in thisSettings)
            {
                // Positions are compared without regard to case, so "closed" and "Closed" do not
                // conflict. Turnouts set by only one of the two routes are ignored.
                if (otherSettings.TryGetValue(turnoutId, out var otherPosition) && !string.Equals(thisPosition, otherPosition, StringComparison.OrdinalIgnoreCase))
                {
                    sharedConflictPositions.Add(turnoutId);
                }
            }

            if (sharedConflictPositions.Count > 0)
            {
                conflictingPairs.Add(new ConflictingRoutePair
                {
                    ConflictingRouteId = otherRoute.Id,
                    ConflictingRouteName = otherRoute.Name,
                    SharedTurnoutIds = sharedConflictPositions
                });
            }
        }

        return new RouteConflictResult { RouteId = query.RouteId, Conflicts = conflictingPairs };
    }

    /// <summary>
    /// Entries with an empty turnout id are dropped, and a missing position defaults to "Closed". A
    /// duplicate turnout id makes ToDictionary throw, which the catch turns into no settings at
    /// all.
    /// </summary>
    internal static Dictionary<Guid, string> ParseTurnoutSettings(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
        {
            return [];
        }

        try
        {
            var items = JsonSerializer.Deserialize<List<TurnoutSettingJson>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A JSON null literal deserializes to null and ends up as an empty map here.
            return items?
                .Where(i => i.TurnoutId != Guid.Empty)
                .ToDictionary(i => i.TurnoutId, i => i.Position ?? "Closed")
                ?? [];
        }
        catch
        {
            // Malformed turnout-setting JSON is treated as having no settings.
            return [];
        }
    }

    private sealed class TurnoutSettingJson
    {
        public Guid TurnoutId { get; set; }
        public string? Position { get; set; }
    }
}
