using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutTurnouts;

/// <summary>
/// Command to update an existing layout turnout
/// </summary>
public class UpdateLayoutTurnoutCommand : ICommand<UpdateLayoutTurnoutResult>
{
    public Guid Id { get; set; }

    /// <summary>
    /// Ignored by the handler, which scopes the lookup by the tenant service's current tenant
    /// instead.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Turnout name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Turnout type: "LeftHand", "RightHand", "Wye", "ThreeWay", "Crossover"
    /// </summary>
    public string TurnoutType { get; set; } = string.Empty;

    /// <summary>
    /// X coordinate of turnout center on layout map
    /// </summary>
    public decimal CenterX { get; set; }

    /// <summary>
    /// Y coordinate of turnout center on layout map
    /// </summary>
    public decimal CenterY { get; set; }

    /// <summary>
    /// Rotation angle in degrees
    /// </summary>
    public decimal Rotation { get; set; }

    /// <summary>
    /// Connection ID at the Common/Frog side
    /// </summary>
    public Guid? ConnectionA_Id { get; set; }

    /// <summary>
    /// Connection ID at the Straight (Normal) exit
    /// </summary>
    public Guid? ConnectionB_Id { get; set; }

    /// <summary>
    /// Connection ID at the Diverging (Reverse) exit
    /// </summary>
    public Guid? ConnectionC_Id { get; set; }

    /// <summary>
    /// Fourth connection (crossovers only)
    /// </summary>
    public Guid? ConnectionD_Id { get; set; }

    /// <summary>
    /// DCC accessory address (null for manual turnouts)
    /// </summary>
    public int? DccAddress { get; set; }

    /// <summary>
    /// DCC system: "DCC++", "LCC", "DCC-EX"
    /// </summary>
    public string? DccSystem { get; set; }

    /// <summary>
    /// Which block this turnout belongs to
    /// </summary>
    public Guid? BlockId { get; set; }
}

/// <summary>
/// Result of updating a layout turnout
/// </summary>
public class UpdateLayoutTurnoutResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for UpdateLayoutTurnoutCommand
/// </summary>
public class UpdateLayoutTurnoutCommandHandler : ICommandHandler<UpdateLayoutTurnoutCommand, UpdateLayoutTurnoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateLayoutTurnoutCommandHandler> _logger;

    public UpdateLayoutTurnoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateLayoutTurnoutCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateLayoutTurnoutResult> HandleAsync(
        UpdateLayoutTurnoutCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateLayoutTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Only the current tenant's turnouts that have not been deleted can be updated. A
            // missing turnout, one in another tenant and a deleted one all give the same result.
            var turnout = await _context.LayoutTurnouts
                .Where(t => t.Id == command.Id
                    && t.OrganizationId == tenantId.Value
                    && t.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (turnout == null)
            {
                return new UpdateLayoutTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Turnout not found"
                };
            }

            _logger.LogInformation(
                "Updating layout turnout {TurnoutId} '{TurnoutName}'",
                command.Id,
                command.Name);

            // Update core info
            turnout.Update(command.Name, command.TurnoutType, command.BlockId);

            // Update position
            turnout.UpdatePosition(command.CenterX, command.CenterY, command.Rotation);

            // Update connections
            turnout.SetConnections(
                command.ConnectionA_Id,
                command.ConnectionB_Id,
                command.ConnectionC_Id,
                command.ConnectionD_Id);

            // Update DCC config if specified
            if (command.DccAddress.HasValue)
            {
                turnout.ConfigureDcc(command.DccAddress.Value, command.DccSystem);
            }

            // All of these changes are saved together in one SaveChangesAsync call. If any domain
            // method throws first, nothing is saved and the catch turns the exception into a
            // failed result.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully updated layout turnout {TurnoutId}", turnout.Id);

            return new UpdateLayoutTurnoutResult
            {
                Success = true,
                Id = turnout.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating layout turnout {TurnoutId}", command.Id);
            return new UpdateLayoutTurnoutResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
