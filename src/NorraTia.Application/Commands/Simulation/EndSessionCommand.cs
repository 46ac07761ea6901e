/*
 * Ends an operating session as either completed or cancelled, on behalf of its host, and marks
 * every active participant as having left. The session is loaded with its participants, scoped to
 * the current organization and excluding soft-deleted rows. The caller must be the recorded host.
 * The status change and all participant departures are saved in a single SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to end or cancel an operating session
/// </summary>
public class EndSessionCommand : ICommand<EndSessionResult>
{
    public Guid SessionId { get; set; }
    /// <summary>
    /// True cancels the session. False, the default, completes it.
    /// </summary>
    public bool Cancel { get; set; }
}

/// <summary>
/// Result of ending a session
/// </summary>
public class EndSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for ending operating sessions
/// </summary>
public class EndSessionCommandHandler : ICommandHandler<EndSessionCommand, EndSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<EndSessionCommandHandler> _logger;

    public EndSessionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<EndSessionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<EndSessionResult> HandleAsync(EndSessionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new EndSessionResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Participants are eagerly included because the loop below walks this collection to
            // end each active one.
            var session = await _context.OperatingSessions
                .Include(s => s.Participants)
                .FirstOrDefaultAsync(s => s.Id == command.SessionId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);

            if (session == null)
            {
                return new EndSessionResult { Success = false, ErrorMessage = "Session not found" };
            }

            var userId = _currentUserService.UserId.ToString();
            // Host identity is compared as the string form of the current user id.
            if (session.HostUserId != userId)
            {
                return new EndSessionResult { Success = false, ErrorMessage = "Only the session host can end the session" };
            }

            // Choosing between cancel and complete is the only difference between the two
            // outcomes. Participant handling is the same for both.
            if (command.Cancel)
            {
                session.Cancel();
            }
            else
            {
                session.Complete();
            }

            // End all active participants when the session ends
            foreach (var participant in session.Participants.Where(p => p.IsActive))
            {
                participant.Leave();
            }

            // A single save persists the new session state and every participant departure
            // together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "{Action} operating session {SessionId}",
                command.Cancel ? "Cancelled" : "Completed", session.Id);

            return new EndSessionResult { Success = true };
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from any step is returned with its own message and is
            // not logged. Any other exception is logged and gets a generic message.
            return new EndSessionResult { Success = false, ErrorMessage = ex.Message };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ending session {SessionId}", command.SessionId);
            return new EndSessionResult { Success = false, ErrorMessage = "An error occurred while ending the session" };
        }
    }
}
