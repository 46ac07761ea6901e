/*
 * Sets a turnout of the current tenant to Closed, Thrown or Unknown and reports the state before
 * and after the change. The handler checks the tenant first, then checks the requested state
 * against a fixed set, and only then loads the turnout, so an invalid state is refused without a
 * database query. The command also exposes LayoutId through IPhysicalAffectingCommand, while the
 * handler finds the turnout by TurnoutId and tenant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutTurnouts;

/// <summary>
/// Command to set a turnout's current state
/// </summary>
public class SetTurnoutStateCommand : ICommand<SetTurnoutStateResult>, IPhysicalAffectingCommand
{
    public Guid TurnoutId { get; set; }

    public Guid LayoutId { get; set; }

    /// <summary>
    /// Returns LayoutId exactly as it was set on the command.
    /// </summary>
    public Guid? GetAffectedLayoutId() => LayoutId;

    /// <summary>
    /// New state: "Closed", "Thrown", or "Unknown"
    /// </summary>
    public string State { get; set; } = string.Empty;
}

/// <summary>
/// Result of setting turnout state
/// </summary>
public class SetTurnoutStateResult
{
    /// <summary>
    /// TurnoutId, PreviousState and NewState are filled only on success; a failure carries only
    /// ErrorMessage.
    /// </summary>
    public bool Success { get; set; }
    public Guid TurnoutId { get; set; }
    public string? PreviousState { get; set; }
    public string? NewState { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for SetTurnoutStateCommand
/// </summary>
public class SetTurnoutStateCommandHandler : ICommandHandler<SetTurnoutStateCommand, SetTurnoutStateResult>
{
    /// <summary>
    /// Valid state values for a turnout
    /// </summary>
    private static readonly HashSet<string> ValidStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Closed",
        "Thrown",
        "Unknown"
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SetTurnoutStateCommandHandler> _logger;

    public SetTurnoutStateCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SetTurnoutStateCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SetTurnoutStateResult> HandleAsync(
        SetTurnoutStateCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SetTurnoutStateResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Matching ignores case, so "thrown" passes and is passed to SetState as typed. An
            // empty State, which is the default, fails and the message lists the accepted values.
            if (!ValidStates.Contains(command.State))
            {
                return new SetTurnoutStateResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid state '{command.State}'. Valid states are: Closed, Thrown, Unknown"
                };
            }

            var turnout = await _context.LayoutTurnouts
                .Where(t => t.Id == command.TurnoutId
                    && t.OrganizationId == tenantId.Value
                    && t.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (turnout == null)
            {
                return new SetTurnoutStateResult
                {
                    Success = false,
                    ErrorMessage = "Turnout not found"
                };
            }

            // Read before SetState changes the tracked entity, so the result can report both
            // values, for example Closed before and Thrown after.
            var previousState = turnout.CurrentState;

            _logger.LogInformation(
                "Setting turnout {TurnoutId} state from '{PreviousState}' to '{NewState}'",
                turnout.Id,
                previousState,
                command.State);

            turnout.SetState(command.State);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully set turnout {TurnoutId} state to '{NewState}'",
                turnout.Id,
                command.State);

            // NewState is read back from the entity rather than copied from the command, so it
            // shows the value SetState stored.
            return new SetTurnoutStateResult
            {
                Success = true,
                TurnoutId = turnout.Id,
                PreviousState = previousState,
                NewState = turnout.CurrentState
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the requested TurnoutId and
            // returned as a failure result.
            _logger.LogError(ex, "Error setting turnout {TurnoutId} state", command.TurnoutId);
            return new SetTurnoutStateResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
