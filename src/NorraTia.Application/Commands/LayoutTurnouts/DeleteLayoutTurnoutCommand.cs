/*
 * Soft-deletes one turnout of the current tenant and returns success or an error message instead
 * of throwing. The handler checks the tenant context, loads the turnout only if it belongs to that
 * tenant and has no DeletedAt value, calls the entity's Delete, and then saves. Failures at any
 * step, including cancellation, are logged with the requested id and returned as the exception's
 * message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutTurnouts;

/// <summary>
/// Command to soft-delete a layout turnout
/// </summary>
public class DeleteLayoutTurnoutCommand : ICommand<DeleteLayoutTurnoutResult>
{
    public Guid Id { get; set; }

    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of deleting a layout turnout
/// </summary>
public class DeleteLayoutTurnoutResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteLayoutTurnoutCommand
/// </summary>
public class DeleteLayoutTurnoutCommandHandler : ICommandHandler<DeleteLayoutTurnoutCommand, DeleteLayoutTurnoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteLayoutTurnoutCommandHandler> _logger;

    public DeleteLayoutTurnoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteLayoutTurnoutCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteLayoutTurnoutResult> HandleAsync(
        DeleteLayoutTurnoutCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DeleteLayoutTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Filtering by tenant and DeletedAt in the query means an unknown id, another
            // organization's turnout and an already marked turnout all get the same "Turnout not
            // found" reply.
            var turnout = await _context.LayoutTurnouts
                .Where(t => t.Id == command.Id
                    && t.OrganizationId == tenantId.Value
                    && t.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (turnout == null)
            {
                return new DeleteLayoutTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Turnout not found"
                };
            }

            // Name is logged as it is, with no fallback value.
            _logger.LogInformation(
                "Deleting layout turnout {TurnoutId} '{TurnoutName}'",
                turnout.Id,
                turnout.Name);

            // Delete only changes the tracked entity; nothing reaches the database until
            // SaveChangesAsync runs.
            turnout.Delete();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully deleted layout turnout {TurnoutId}", turnout.Id);

            return new DeleteLayoutTurnoutResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // The requested id is logged because turnout may still be null when the exception is
            // thrown.
            _logger.LogError(ex, "Error deleting layout turnout {TurnoutId}", command.Id);
            return new DeleteLayoutTurnoutResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
