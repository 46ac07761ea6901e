/*
 * Lists a layout's network connections for the current tenant, sorted by name.
 * ListNetworkConnectionsQuery carries the layout Id and whether inactive rows are wanted. The
 * handler builds an EF Core query from tenant, layout and soft-delete filters, adds an IsActive
 * filter unless IncludeInactive is set, projects the rows into LayoutNetworkConnectionDto and
 * returns them in ListNetworkConnectionsResult. Failures come back as Success false with an
 * ErrorMessage instead of as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.NetworkConnections;

/// <summary>
/// Query to list network connections for a layout.
/// </summary>
public class ListNetworkConnectionsQuery : IQuery<ListNetworkConnectionsResult>
{
    /// <summary>The unique identifier of the layout.</summary>
    public Guid LayoutId { get; set; }

    /// <summary>Include inactive connections in the results.</summary>
    public bool IncludeInactive { get; set; } = false;
}

/// <summary>
/// Result of the ListNetworkConnectionsQuery containing network connections for a layout.
/// </summary>
public class ListNetworkConnectionsResult
{
    /// <summary>Indicates whether the request was successful.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if the request failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>List of network connections associated with the specified layout.</summary>
    public List<LayoutNetworkConnectionDto> Connections { get; set; } = new();
}

/// <summary>
/// Handles retrieving all network connections for a specified layout.
/// </summary>
public class ListNetworkConnectionsQueryHandler : IQueryHandler<ListNetworkConnectionsQuery, ListNetworkConnectionsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListNetworkConnectionsQueryHandler> _logger;

    public ListNetworkConnectionsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListNetworkConnectionsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListNetworkConnectionsResult> HandleAsync(ListNetworkConnectionsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing tenant stops the handler before the database is touched.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new ListNetworkConnectionsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Nothing runs yet: the filters only build up an IQueryable, which is sent as a single
            // query at ToListAsync. Rows of other organizations and soft-deleted rows never
            // appear, even when the layout Id matches.
            var connectionsQuery = _context.LayoutNetworkConnections
                .Where(c => c.LayoutId == query.LayoutId && c.OrganizationId == tenantId.Value && c.DeletedAt == null);

            // IncludeInactive defaults to false, so a query built without setting it returns only
            // active connections. When it is true, active and inactive connections are returned
            // alike.
            if (!query.IncludeInactive)
            {
                connectionsQuery = connectionsQuery.Where(c => c.IsActive);
            }

            // Ordering by Name is applied before the projection, so the sort works on the entity
            // column. A layout with no matching rows yields an empty list with Success true, not
            // an error. Each JSON text column becomes a string list, and a stored JSON null
            // becomes an empty list.
            var connections = await connectionsQuery
                .OrderBy(c => c.Name)
                .Select(c => new LayoutNetworkConnectionDto
                {
                    Id = c.Id,
                    LayoutId = c.LayoutId,
                    Name = c.Name,
                    ConnectionType = c.ConnectionType,
                    BlockId = c.BlockId,
                    PrimaryGateway = c.PrimaryGateway,
                    SecondaryGateway = c.SecondaryGateway,
                    Direction = c.Direction,
                    ServesRegions = JsonSerializer.Deserialize<List<string>>(c.ServesRegions) ?? new List<string>(),
                    ConnectingRailroads = JsonSerializer.Deserialize<List<string>>(c.ConnectingRailroads) ?? new List<string>(),
                    StagingTrackCount = c.StagingTrackCount,
                    MaxTrainLengthCars = c.MaxTrainLengthCars,
                    TrainsPerDay = c.TrainsPerDay,
                    TrafficFlow = c.TrafficFlow,
                    IsActive = c.IsActive,
                    CreatedAt = c.CreatedAt,
                    UpdatedAt = c.UpdatedAt
                })
                .ToListAsync(cancellationToken);

            return new ListNetworkConnectionsResult
            {
                Success = true,
                Connections = connections
            };
        }
        catch (Exception ex)
        {
            // Every exception, including a cancelled token or unreadable JSON, is logged with the
            // layout Id and reported as a failure. Connections then keeps its default empty list.
            _logger.LogError(ex, "Error listing network connections for layout {LayoutId}", query.LayoutId);
            return new ListNetworkConnectionsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing network connections"
            };
        }
    }
}
