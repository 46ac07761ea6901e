/*
 * Sets one turnout of a layout to a requested state for the current tenant and tells connected
 * panels about it. The handler checks the tenant, the target state, and that the turnout exists in
 * the given layout and is not deleted. It then applies the turnout's own CanThrow and lock checks
 * and resolves Toggle. Finally it records the throw with RecordThrow, saves, and notifies the
 * panel hub. Each expected failure, and any exception, comes back as a result with Success false
 * and a message rather than propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

public class ThrowTurnoutCommand : ICommand<ThrowTurnoutResult>, NorraTia.SharedKernel.IPhysicalAffectingCommand
{
    public Guid TurnoutId { get; set; }
    /// <summary>
    /// LayoutId also filters the turnout query, so a turnout that belongs to another layout is
    /// reported as not found, never thrown.
    /// </summary>
    public Guid LayoutId { get; set; }
    /// <summary>
    /// The affected layout comes from the caller's LayoutId, not from the turnout that is loaded.
    /// </summary>
    public Guid? GetAffectedLayoutId() => LayoutId;
    /// <summary>
    /// Blank or whitespace values are rejected. Only Toggle is interpreted here; any other text is
    /// passed as given to RecordThrow and the notifier.
    /// </summary>
    public string TargetState { get; set; } = string.Empty;
}

public class ThrowTurnoutResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Holds the resolved state, so a Toggle request returns Closed or Thrown rather than Toggle.
    /// </summary>
    public string? NewState { get; set; }
}

public class ThrowTurnoutCommandHandler : ICommandHandler<ThrowTurnoutCommand, ThrowTurnoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IPanelHubNotifier _panelHubNotifier;
    private readonly ILogger<ThrowTurnoutCommandHandler> _logger;

    public ThrowTurnoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IPanelHubNotifier panelHubNotifier,
        ILogger<ThrowTurnoutCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _panelHubNotifier = panelHubNotifier;
        _logger = logger;
    }

    /// <summary>
    /// Order matters: cheap request checks come first, then the database lookup, then turnout
    /// rules, then the write and notification.
    /// </summary>
    public async Task<ThrowTurnoutResult> HandleAsync(ThrowTurnoutCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Automatically get organization (tenant) ID from authenticated user context
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new ThrowTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.TargetState))
            {
                // Checked before the query, so a blank request never reaches the database.
                return new ThrowTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Target state is required"
                };
            }

            // Get turnout
            var turnout = await _context.LayoutTurnouts
                .FirstOrDefaultAsync(t => t.Id == command.TurnoutId && t.LayoutId == command.LayoutId && t.OrganizationId == tenantId.Value && t.DeletedAt == null, cancellationToken);

            // A missing turnout, a deleted one, one in another layout and one owned by another
            // organization all give this same message.
            if (turnout == null)
            {
                return new ThrowTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Turnout not found"
                };
            }

            // Check motor protection
            if (!turnout.CanThrow())
            {
                // Motor protection is checked before the lock, so a locked turnout still inside
                // its delay reports the delay message.
                return new ThrowTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Turnout cannot be thrown yet (motor protection delay)"
                };
            }

            // Check if locked
            if (turnout.IsLocked)
            {
                return new ThrowTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Turnout is locked and cannot be thrown"
                };
            }

            // Determine new state
            var newState = command.TargetState;
            // Toggle is matched case-insensitively; any state other than Closed, including an
            // unknown one, toggles to Closed.
            if (string.Equals(newState, "Toggle", StringComparison.OrdinalIgnoreCase))
            {
                // Toggle between Closed and Thrown
                newState = string.Equals(turnout.CurrentState, "Closed", StringComparison.OrdinalIgnoreCase)
                    ? "Thrown"
                    : "Closed";
            }

            // Record throw event
            turnout.RecordThrow(newState);
            // The throw is saved before notifying so panels are only told of a stored state; a
            // notify failure still returns an error after saving.
            await _context.SaveChangesAsync(cancellationToken);

            // Notify panel hub of turnout state change
            await _panelHubNotifier.NotifyTurnoutStateChangedAsync(
                turnout.LayoutId,
                turnout.Id,
                newState,
                false,
                cancellationToken);

            // Reached only after both the save and the notification have completed.
            _logger.LogInformation(
                "Threw turnout {TurnoutId} '{Name}' to {NewState} in organization {OrganizationId}",
                turnout.Id, turnout.Name, newState, tenantId.Value);

            return new ThrowTurnoutResult
            {
                Success = true,
                NewState = newState
            };
        }
        catch (Exception ex)
        {
            // Database, notifier and cancellation exceptions all end here. The exception is logged
            // with the requested turnout id, and the caller gets only a generic message.
            _logger.LogError(ex, "Error throwing turnout {TurnoutId}", command.TurnoutId);
            return new ThrowTurnoutResult
            {
                Success = false,
                ErrorMessage = "An error occurred while throwing the turnout"
            };
        }
    }
}
