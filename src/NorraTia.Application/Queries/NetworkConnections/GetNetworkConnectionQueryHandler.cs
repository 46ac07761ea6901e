/*
 * Looks up one layout network connection by its Id for the current tenant and returns it wrapped
 * in a result object rather than throwing. The handler reads the tenant from ITenantService,
 * filters the connection set by Id, organization and a null DeletedAt, and projects the matching
 * row straight into LayoutNetworkConnectionDto. Any failure is reported through Success and
 * ErrorMessage.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.NetworkConnections;

/// <summary>
/// Handles the GetNetworkConnectionQuery by fetching the network connection from the database.
/// </summary>
public class GetNetworkConnectionQueryHandler : IQueryHandler<GetNetworkConnectionQuery, GetNetworkConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetNetworkConnectionQueryHandler> _logger;

    public GetNetworkConnectionQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetNetworkConnectionQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetNetworkConnectionResult> HandleAsync(GetNetworkConnectionQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a tenant the query never runs, so callers get a failure result instead of a
            // lookup that is not limited to one organization.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // A row that belongs to another organization or is soft-deleted is filtered out here,
            // so it gets the same "not found" answer as an Id that does not exist. The JSON text
            // columns are turned into string lists inside the projection, and a stored JSON null
            // becomes an empty list.
            var connection = await _context.LayoutNetworkConnections
                .Where(c => c.Id == query.Id && c.OrganizationId == tenantId.Value && c.DeletedAt == null)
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
                .FirstOrDefaultAsync(cancellationToken);

            if (connection == null)
            {
                return new GetNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Network connection not found"
                };
            }

            return new GetNetworkConnectionResult
            {
                Success = true,
                Connection = connection
            };
        }
        catch (Exception ex)
        {
            // Any exception, including invalid JSON in the list columns or a cancelled token, ends
            // here. It is logged with the requested Id, and the caller only sees a generic
            // message.
            _logger.LogError(ex, "Error getting network connection {ConnectionId}", query.Id);
            return new GetNetworkConnectionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while getting the network connection"
            };
        }
    }
}
