/*
 * Updates an existing network connection of the current tenant by overwriting its settings with
 * every value in the command. The handler checks the tenant and loads the connection by Id within
 * that tenant. It then calls UpdateDetails, LinkToBlock, the two list setters, UpdateCapacity,
 * SetTrafficFlow and SetActive on the entity before one SaveChangesAsync. It follows the same
 * result pattern as the create handler: early exits and the catch block return Success = false
 * with a message.
 */
using System.Text.Json;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.NetworkConnections;

/// <summary>
/// Command to update a network connection
/// </summary>
public class UpdateNetworkConnectionCommand : ICommand<UpdateNetworkConnectionResult>
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public NetworkConnectionType ConnectionType { get; set; }
    public string? BlockId { get; set; }
    public string PrimaryGateway { get; set; } = string.Empty;
    public string? SecondaryGateway { get; set; }
    public CardinalDirection Direction { get; set; }
    public List<string> ServesRegions { get; set; } = new();
    public List<string> ConnectingRailroads { get; set; } = new();
    /// <summary>
    /// Unlike the create command, these capacity properties have no defaults, so a caller that
    /// omits them sends 0 to UpdateCapacity.
    /// </summary>
    public int StagingTrackCount { get; set; }
    public int MaxTrainLengthCars { get; set; }
    public int TrainsPerDay { get; set; }
    public TrafficDirection TrafficFlow { get; set; }
    /// <summary>
    /// Defaults to false, so a request that omits it passes false to SetActive.
    /// </summary>
    public bool IsActive { get; set; }
}

/// <summary>
/// Result of updating a network connection
/// </summary>
public class UpdateNetworkConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for updating network connections
/// </summary>
public class UpdateNetworkConnectionCommandHandler : ICommandHandler<UpdateNetworkConnectionCommand, UpdateNetworkConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateNetworkConnectionCommandHandler> _logger;

    public UpdateNetworkConnectionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateNetworkConnectionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateNetworkConnectionResult> HandleAsync(
        UpdateNetworkConnectionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Scoped to the current tenant, so a connection owned by another organization is
            // reported as not found.
            var connection = await _context.LayoutNetworkConnections
                .FirstOrDefaultAsync(c =>
                    c.Id == command.Id &&
                    c.OrganizationId == tenantId.Value,
                    cancellationToken);

            if (connection == null)
            {
                return new UpdateNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Network connection not found"
                };
            }

            // Update details
            connection.UpdateDetails(
                command.Name,
                command.ConnectionType,
                command.PrimaryGateway,
                command.SecondaryGateway,
                command.Direction);

            // Link to block if specified
            connection.LinkToBlock(command.BlockId);

            // Serialize lists to JSON
            connection.SetServesRegions(JsonSerializer.Serialize(command.ServesRegions));
            // Both lists are serialized afresh from the command, so an empty list in the request
            // is passed to the setter as [].
            connection.SetConnectingRailroads(JsonSerializer.Serialize(command.ConnectingRailroads));

            // Set capacity
            connection.UpdateCapacity(command.StagingTrackCount, command.MaxTrainLengthCars, command.TrainsPerDay);

            // Set traffic flow
            connection.SetTrafficFlow(command.TrafficFlow);

            // Set active status
            connection.SetActive(command.IsActive);

            // No Add call is made: the setters above changed the connection loaded earlier, and
            // this single save writes them. If any setter throws, the save is never reached and
            // the catch returns the generic failure.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated network connection {ConnectionId} for layout {LayoutId}",
                connection.Id,
                connection.LayoutId);

            // Success carries no data here; the caller already knows the Id it sent.
            return new UpdateNetworkConnectionResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating network connection {ConnectionId}", command.Id);
            return new UpdateNetworkConnectionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the network connection"
            };
        }
    }
}
