/*
 * Pauses an operating session on behalf of its host. The handler resolves the organization, loads
 * the session without its participants (they are not touched), and requires the caller to be the
 * host. It then calls Pause on the entity and saves. Errors raised as InvalidOperationException,
 * for example from Pause, are returned with their own message, and other exceptions are logged and
 * replaced by a generic message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to pause an operating session (host only)
/// </summary>
public class PauseSessionCommand : ICommand<PauseSessionResult>
{
    public Guid SessionId { get; set; }
}

/// <summary>
/// Result of pausing a session
/// </summary>
public class PauseSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for pausing operating sessions
/// </summary>
public class PauseSessionCommandHandler : ICommandHandler<PauseSessionCommand, PauseSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<PauseSessionCommandHandler> _logger;

    public PauseSessionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<PauseSessionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<PauseSessionResult> HandleAsync(PauseSessionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new PauseSessionResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The query is scoped to the current organization and excludes soft-deleted sessions,
            // so another organization's session id reads as not found.
            var session = await _context.OperatingSessions
                .FirstOrDefaultAsync(s => s.Id == command.SessionId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);

            if (session == null)
            {
                return new PauseSessionResult { Success = false, ErrorMessage = "Session not found" };
            }

            var userId = _currentUserService.UserId.ToString();
            // Host identity is compared as the string form of the current user id. Any other
            // participant is refused.
            if (session.HostUserId != userId)
            {
                return new PauseSessionResult { Success = false, ErrorMessage = "Only the session host can pause the session" };
            }

            // Any rule on which states may be paused is applied by Pause itself. A violation
            // raised as InvalidOperationException reaches the first catch below.
            session.Pause();

            // Nothing is written if Pause throws, because the save is never reached.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Paused operating session {SessionId}", session.Id);

            return new PauseSessionResult { Success = true };
        }
        catch (InvalidOperationException ex)
        {
            // This catch must come before the general Exception catch, which C# requires for the
            // more specific type. Its message goes back to the caller without logging.
            return new PauseSessionResult { Success = false, ErrorMessage = ex.Message };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pausing session {SessionId}", command.SessionId);
            return new PauseSessionResult { Success = false, ErrorMessage = "An error occurred while pausing the session" };
        }
    }
}
