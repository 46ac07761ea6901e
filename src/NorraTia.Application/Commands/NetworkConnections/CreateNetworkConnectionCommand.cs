/*
 * Creates a network connection for a layout owned by the current tenant. The handler gets the
 * tenant from ITenantService and loads the layout only if it belongs to that tenant. It then
 * checks the required text fields and builds the entity through LayoutNetworkConnection.Create and
 * a series of setter methods before adding and saving it. Outcomes come back through
 * CreateNetworkConnectionResult rather than exceptions: each early exit and the catch block return
 * Success = false with a message, and only the success path fills Id.
 */
using System.Text.Json;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.NetworkConnections;

/// <summary>
/// Command to create a network connection
/// </summary>
public class CreateNetworkConnectionCommand : ICommand<CreateNetworkConnectionResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public NetworkConnectionType ConnectionType { get; set; }
    public string? BlockId { get; set; }
    public string PrimaryGateway { get; set; } = string.Empty;
    public string? SecondaryGateway { get; set; }
    public CardinalDirection Direction { get; set; }
    public List<string> ServesRegions { get; set; } = new();
    public List<string> ConnectingRailroads { get; set; } = new();
    /// <summary>
    /// These are the capacity values used when a caller leaves them unset: 1 staging track, 20 cars
    /// and 10 trains per day, with bidirectional traffic. They reach UpdateCapacity and
    /// SetTrafficFlow unchanged.
    /// </summary>
    public int StagingTrackCount { get; set; } = 1;
    public int MaxTrainLengthCars { get; set; } = 20;
    public int TrainsPerDay { get; set; } = 10;
    public TrafficDirection TrafficFlow { get; set; } = TrafficDirection.Bidirectional;
}

/// <summary>
/// Result of creating a network connection
/// </summary>
public class CreateNetworkConnectionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Left as Guid.Empty on every failure result, since only the success path assigns it.
    /// </summary>
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for creating network connections
/// </summary>
public class CreateNetworkConnectionCommandHandler : ICommandHandler<CreateNetworkConnectionCommand, CreateNetworkConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateNetworkConnectionCommandHandler> _logger;

    public CreateNetworkConnectionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateNetworkConnectionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateNetworkConnectionResult> HandleAsync(
        CreateNetworkConnectionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a current tenant nothing can be scoped, so the handler stops before touching
            // the database.
            if (!tenantId.HasValue)
            {
                return new CreateNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Verify layout exists and belongs to organization
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value, cancellationToken);

            // A layout that exists but belongs to another organization is filtered out by the
            // query and reported the same way as a missing one. This check runs before the field
            // checks, so a wrong layout is reported even when the name is also blank.
            if (layout == null)
            {
                return new CreateNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found"
                };
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return new CreateNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Connection name is required"
                };
            }

            // IsNullOrWhiteSpace rejects null, empty and blank values such as "   ".
            if (string.IsNullOrWhiteSpace(command.PrimaryGateway))
            {
                return new CreateNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Primary gateway is required"
                };
            }

            var orgId = tenantId.Value;

            // Create the connection
            var connection = LayoutNetworkConnection.Create(
                command.LayoutId,
                orgId,
                command.Name,
                command.ConnectionType,
                command.PrimaryGateway,
                command.Direction);

            // Link to block if specified
            connection.LinkToBlock(command.BlockId);

            // Serialize lists to JSON
            connection.SetServesRegions(JsonSerializer.Serialize(command.ServesRegions));
            // Each list is stored as a JSON array string. For example, ServesRegions of North and
            // East becomes ["North","East"], and an empty list becomes [].
            connection.SetConnectingRailroads(JsonSerializer.Serialize(command.ConnectingRailroads));

            // Set capacity
            connection.UpdateCapacity(command.StagingTrackCount, command.MaxTrainLengthCars, command.TrainsPerDay);

            // Set traffic flow
            connection.SetTrafficFlow(command.TrafficFlow);

            // The entity is only added to the context here; nothing is written until
            // SaveChangesAsync on the next line.
            await _context.LayoutNetworkConnections.AddAsync(connection, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created network connection {ConnectionId} '{ConnectionName}' for layout {LayoutId}",
                connection.Id,
                connection.Name,
                command.LayoutId);

            return new CreateNetworkConnectionResult
            {
                Success = true,
                Id = connection.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating network connection for layout {LayoutId}", command.LayoutId);
            // The exception detail goes only to the log; the caller gets a fixed message.
            return new CreateNetworkConnectionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the network connection"
            };
        }
    }
}
