using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateInterlockingRouteCommand : ICommand<UpdateInterlockingRouteResult>
{
    public Guid RouteId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid EntranceSignalId { get; set; }
    public Guid? ExitSignalId { get; set; }
    public List<RouteTurnoutSettingDto> TurnoutSettings { get; set; } = new();
    public int? MaxSpeedMph { get; set; }
    public bool IsActive { get; set; } = true;
}

public class UpdateInterlockingRouteResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateInterlockingRouteCommandHandler : ICommandHandler<UpdateInterlockingRouteCommand, UpdateInterlockingRouteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateInterlockingRouteCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<UpdateInterlockingRouteResult> HandleAsync(UpdateInterlockingRouteCommand command, CancellationToken cancellationToken = default)
    {
        // Tenant isolation: route is not directly tenant-scoped, must check via its interlocking
        Guid? currentTenantId = _tenantService.CurrentTenantId;
        if (!currentTenantId.HasValue)
        {
            return new UpdateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Organization context not found"
            };
        }

        if (string.IsNullOrWhiteSpace(command.Name))
        {
            return new UpdateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Route name is required"
            };
        }

        var route = await _context.InterlockingRoutes
            .FirstOrDefaultAsync(r => r.Id == command.RouteId && r.DeletedAt == null, cancellationToken);

        if (route == null)
        {
            return new UpdateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Route not found"
            };
        }

        // Validate route's interlocking belongs to tenant
        var interlocking = await _context.Interlockings
            .FirstOrDefaultAsync(i => i.Id == route.InterlockingId && i.OrganizationId == currentTenantId.Value && i.DeletedAt == null, cancellationToken);

        if (interlocking == null)
        {
            return new UpdateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Route not found or access denied"
            };
        }

        // Verify entrance signal exists on the interlocking's layout
        var entranceSignalExists = await _context.LayoutGraphNodes
            .AnyAsync(n => n.Id == command.EntranceSignalId &&
                          n.LayoutId == interlocking.LayoutId &&
                          n.NodeType == Domain.Enums.RailCommand.GraphNodeType.SignalMast &&
                          n.DeletedAt == null, cancellationToken);

        if (!entranceSignalExists)
        {
            return new UpdateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Entrance signal not found on layout"
            };
        }

        // If exit signal specified, verify it exists on the layout
        if (command.ExitSignalId.HasValue)
        {
            var exitSignalExists = await _context.LayoutGraphNodes
                .AnyAsync(n => n.Id == command.ExitSignalId.Value &&
                              n.LayoutId == interlocking.LayoutId &&
                              n.NodeType == Domain.Enums.RailCommand.GraphNodeType.SignalMast &&
                              n.DeletedAt == null, cancellationToken);

            if (!exitSignalExists)
            {
                return new UpdateInterlockingRouteResult
                {
                    Success = false,
                    ErrorMessage = "Exit signal not found on layout"
                };
            }
        }

        // Serialize turnout settings
        string turnoutSettingsJson = CreateInterlockingRouteCommandHandler.SerializeTurnoutSettings(command.TurnoutSettings);

        // Update route
        route.Update(
            command.Name,
            command.Description,
            command.EntranceSignalId,
            command.ExitSignalId,
            turnoutSettingsJson,
            route.ConflictingRouteIds,  // Keep existing conflicting routes
            command.MaxSpeedMph);

        // Handle activation state
        if (command.IsActive && !route.IsActive)
        {
            route.Activate();
        }
        else if (!command.IsActive && route.IsActive)
        {
            route.Deactivate();
        }

        await _context.SaveChangesAsync(cancellationToken);

        return new UpdateInterlockingRouteResult
        {
            Success = true,
            Id = route.Id
        };
    }
}
