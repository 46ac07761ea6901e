using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

// ---------- Command ----------

public class CreateInterlockingRouteCommand : ICommand<CreateInterlockingRouteResult>
{
    /// <summary>Interlocking this route belongs to.</summary>
    public Guid InterlockingId { get; set; }

    /// <summary>Route name (e.g., "Main to Yard").</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional human-readable description.</summary>
    public string? Description { get; set; }

    /// <summary>Entrance signal (IntermediateSignal node) that reserves this route.</summary>
    public Guid EntranceSignalId { get; set; }

    /// <summary>
    /// Exit signal (IntermediateSignal node) at the far end of the route.
    /// Required when the route design uses two signals (standard pattern).
    /// Null for auto-route segments where the exit is not signal-protected.
    /// </summary>
    public Guid? ExitSignalId { get; set; }

    /// <summary>
    /// Ordered list of turnout settings to activate when this route is reserved.
    /// Serialized to RouteTurnoutSettingsJson on the persisted entity.
    /// </summary>
    public List<RouteTurnoutSettingDto> TurnoutSettings { get; set; } = new();

    /// <summary>Optional speed restriction on this route in MPH (null = no restriction).</summary>
    public int? MaxSpeedMph { get; set; }
}

// ---------- Result ----------

public class CreateInterlockingRouteResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

// ---------- Handler ----------

/// <summary>
/// Creates a new signal-protected route within an interlocking.
/// Validates that the referenced signal nodes belong to the interlocking's layout graph,
/// then serializes the turnout settings to JSON for storage.
/// </summary>
public class CreateInterlockingRouteCommandHandler : ICommandHandler<CreateInterlockingRouteCommand, CreateInterlockingRouteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public CreateInterlockingRouteCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<CreateInterlockingRouteResult> HandleAsync(
        CreateInterlockingRouteCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
        {
            return new CreateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Organization context not found"
            };
        }

        if (string.IsNullOrWhiteSpace(command.Name))
        {
            return new CreateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Route name is required"
            };
        }

        // Verify the interlocking belongs to the current org
        var interlocking = await _context.Interlockings
            .FirstOrDefaultAsync(i => i.Id == command.InterlockingId && i.OrganizationId == tenantId.Value && i.DeletedAt == null, cancellationToken);

        if (interlocking == null)
        {
            return new CreateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Interlocking not found or access denied"
            };
        }

        // Validate entrance signal node exists on this layout
        var entranceExists = await _context.LayoutGraphNodes
            .AnyAsync(n => n.Id == command.EntranceSignalId && n.LayoutId == interlocking.LayoutId && n.NodeType == Domain.Enums.RailCommand.GraphNodeType.SignalMast && n.DeletedAt == null, cancellationToken);

        if (!entranceExists)
        {
            return new CreateInterlockingRouteResult
            {
                Success = false,
                ErrorMessage = "Entrance signal not found on layout"
            };
        }

        // Validate exit signal node if provided
        if (command.ExitSignalId != null)
        {
            var exitExists = await _context.LayoutGraphNodes
                .AnyAsync(n => n.Id == command.ExitSignalId && n.LayoutId == interlocking.LayoutId && n.NodeType == Domain.Enums.RailCommand.GraphNodeType.SignalMast && n.DeletedAt == null, cancellationToken);

            if (!exitExists)
            {
                return new CreateInterlockingRouteResult
                {
                    Success = false,
                    ErrorMessage = "Exit signal not found on layout"
                };
            }
        }

        // Serialize turnout settings to compact JSON
        var turnoutSettingsJson = SerializeTurnoutSettings(command.TurnoutSettings);

        var route = InterlockingRoute.Create(
            interlockingId: command.InterlockingId,
            name: command.Name,
            entranceSignalId: command.EntranceSignalId,
            exitSignalId: command.ExitSignalId,
            turnoutSettings: turnoutSettingsJson,
            description: command.Description,
            maxSpeedMph: command.MaxSpeedMph
        );

        _context.InterlockingRoutes.Add(route);
        await _context.SaveChangesAsync(cancellationToken);

        return new CreateInterlockingRouteResult
        {
            Success = true,
            Id = route.Id
        };
    }

    /// <summary>
    /// Serializes the turnout settings list to a compact JSON array.
    /// Format: [{"t":"&lt;turnoutId&gt;","p":"&lt;position&gt;"},...]
    /// Returns "[]" if the list is empty.
    /// </summary>
    internal static string SerializeTurnoutSettings(List<RouteTurnoutSettingDto> settings)
    {
        if (settings.Count == 0) return "[]";

        var compact = settings.Select(s => new { t = s.TurnoutId, p = s.Position });
        return JsonSerializer.Serialize(compact, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }
}
