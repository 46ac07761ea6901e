/*
 * Lists the interlocking routes of one layout for the current tenant, resolving interlocking and
 * signal names and decoding the stored turnout JSON and conflicting-route CSV. The handler first
 * loads the layout's non-deleted interlockings as an id-to-name map. It then loads their
 * non-deleted routes, optionally filtered by IsActive and ordered by name. It collects the
 * distinct signal ids of those routes for one name lookup and maps each route through MapToDto. If
 * there is no tenant or the layout has no interlockings, it returns an empty list before any route
 * query runs.
 */
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.RailCommand;

public class ListInterlockingRoutesQuery : IQuery<List<InterlockingRouteDto>>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Null returns both active and inactive routes.
    /// </summary>
    public bool? IsActive { get; set; }
}

public class ListInterlockingRoutesQueryHandler
    : IQueryHandler<ListInterlockingRoutesQuery, List<InterlockingRouteDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListInterlockingRoutesQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<InterlockingRouteDto>> HandleAsync(
        ListInterlockingRoutesQuery query,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // A missing tenant yields an empty list rather than an error.
        if (!tenantId.HasValue)
        {
            return new List<InterlockingRouteDto>();
        }

        // The map serves twice: its keys limit which routes are loaded, and its values supply
        // InterlockingName in MapToDto.
        var interlockings = await _context.Interlockings
            .Where(i => i.LayoutId == query.LayoutId
                        && i.OrganizationId == tenantId.Value
                        && i.DeletedAt == null)
            .ToDictionaryAsync(i => i.Id, i => i.Name, cancellationToken);

        if (interlockings.Count == 0)
        {
            return new List<InterlockingRouteDto>();
        }

        var interlockingIds = interlockings.Keys.ToList();

        var routesQuery = _context.InterlockingRoutes
            .Where(r => interlockingIds.Contains(r.InterlockingId) && r.DeletedAt == null);

        if (query.IsActive.HasValue)
        {
            routesQuery = routesQuery.Where(r => r.IsActive == query.IsActive.Value);
        }

        var routes = await routesQuery.OrderBy(r => r.Name).ToListAsync(cancellationToken);

        // Entrance and exit ids are merged into one distinct set so that a single query fetches
        // every signal name. For example, two routes with entrance A and exit B, and entrance A
        // and no exit, give {A, B}.
        var signalIds = routes
            .SelectMany(r => new[] { r.EntranceSignalId, r.ExitSignalId })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        // The lookup is skipped when no ids were collected. A node with a null Name is shown as
        // "Signal". Deleted or missing nodes are left out, so their DTO name ends up null.
        var signalNames = signalIds.Count > 0
            ? await _context.LayoutGraphNodes
                .Where(n => signalIds.Contains(n.Id) && n.DeletedAt == null)
                .ToDictionaryAsync(n => n.Id, n => n.Name ?? "Signal", cancellationToken)
            : new Dictionary<Guid, string>();

        return routes.Select(r => MapToDto(r, interlockings, signalNames)).ToList();
    }

    /// <summary>
    /// Any lookup that misses gives InterlockingName "" and null signal names. Unreadable turnout
    /// or conflict data becomes empty lists, so one bad row does not fail the whole listing.
    /// </summary>
    internal static InterlockingRouteDto MapToDto(
        Domain.Entities.InterlockingRoute route,
        Dictionary<Guid, string> interlockingNames,
        Dictionary<Guid, string> signalNames)
    {
        var turnoutSettings = DeserializeTurnoutSettings(route.TurnoutSettings);
        var conflicting = ParseConflictingRouteIds(route.ConflictingRouteIds);

        return new InterlockingRouteDto
        {
            Id = route.Id,
            InterlockingId = route.InterlockingId,
            InterlockingName = interlockingNames.TryGetValue(route.InterlockingId, out var name) ? name : "",
            Name = route.Name,
            Description = route.Description,
            EntranceSignalId = route.EntranceSignalId,
            EntranceSignalName = signalNames.TryGetValue(route.EntranceSignalId, out var entrance) ? entrance : null,
            ExitSignalId = route.ExitSignalId,
            ExitSignalName = route.ExitSignalId.HasValue && signalNames.TryGetValue(route.ExitSignalId.Value, out var exit) ? exit : null,
            TurnoutSettings = turnoutSettings,
            ConflictingRouteIds = conflicting,
            MaxSpeedMph = route.MaxSpeedMph,
            IsActive = route.IsActive,
            LockState = route.LockState,
            CreatedAt = route.CreatedAt
        };
    }

    internal static List<RouteTurnoutSettingDto> DeserializeTurnoutSettings(string? json)
    {
        // Blank text and a literal empty array return early without calling the JSON parser.
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
        {
            return new List<RouteTurnoutSettingDto>();
        }

        try
        {
            // Case-insensitive matching lets both camelCase and PascalCase keys bind to
            // TurnoutSettingJson.
            var items = JsonSerializer.Deserialize<List<TurnoutSettingJson>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A JSON null array gives an empty list, and an element without a position defaults to
            // "Closed".
            return items?.Select(i => new RouteTurnoutSettingDto
            {
                TurnoutId = i.TurnoutId,
                Position = i.Position ?? "Closed"
            }).ToList() ?? new List<RouteTurnoutSettingDto>();
        }
        catch
        {
            // Malformed JSON yields no turnout settings instead of an exception.
            return new List<RouteTurnoutSettingDto>();
        }
    }

    internal static List<Guid> ParseConflictingRouteIds(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return new List<Guid>();
        }

        // Entries are trimmed, empty ones are dropped and unparsable ones are silently skipped.
        // Order and duplicates are kept, so "x, ,G,G" with G a valid Guid gives [G, G].
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Guid.TryParse(s, out var id) ? id : (Guid?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();
    }

    /// <summary>
    /// Shape of one element of the stored turnout-settings JSON array.
    /// </summary>
    private sealed class TurnoutSettingJson
    {
        public Guid TurnoutId { get; set; }
        public string? Position { get; set; }
    }
}
