/*
 * Marks the current user's active participation in a session as ended. The handler checks for an
 * organization context and then queries SessionParticipants directly by session id, user id and
 * active flag. It then calls Leave on that record and saves. The session itself is not loaded, so
 * its status plays no part in whether leaving succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to leave an operating session
/// </summary>
public class LeaveSessionCommand : ICommand<LeaveSessionResult>
{
    public Guid SessionId { get; set; }
}

/// <summary>
/// Result of leaving a session
/// </summary>
public class LeaveSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for leaving operating sessions
/// </summary>
public class LeaveSessionCommandHandler : ICommandHandler<LeaveSessionCommand, LeaveSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<LeaveSessionCommandHandler> _logger;

    public LeaveSessionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<LeaveSessionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<LeaveSessionResult> HandleAsync(LeaveSessionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_tenantService.CurrentTenantId.HasValue)
            {
                return new LeaveSessionResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The user id string must match the form stored by JoinSessionCommandHandler, or no
            // participant record will be found.
            var userId = _currentUserService.UserId.ToString();

            // Only an active record matches, so a second leave request for the same session fails
            // with the not-a-participant message.
            var participant = await _context.SessionParticipants
                .FirstOrDefaultAsync(p => p.OperatingSessionId == command.SessionId && p.UserId == userId && p.IsActive, cancellationToken);

            if (participant == null)
            {
                return new LeaveSessionResult { Success = false, ErrorMessage = "You are not an active participant in this session" };
            }

            // Leave changes the tracked participant, and only the save below persists that change.
            participant.Leave();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} left session {SessionId}",
                userId, command.SessionId);

            return new LeaveSessionResult { Success = true };
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the session id and returned as a generic failure rather
            // than thrown.
            _logger.LogError(ex, "Error leaving session {SessionId}", command.SessionId);
            return new LeaveSessionResult { Success = false, ErrorMessage = "An error occurred while leaving the session" };
        }
    }
}
