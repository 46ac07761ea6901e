/*
 * Adds the current user as a participant in an operating session of the current organization. The
 * session is loaded with its participants so that the duplicate check and the capacity check can
 * be made in memory. Only sessions that are not completed or cancelled can be joined. A new
 * SessionParticipant row is then created with the requested role and saved, and its id is
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to join an operating session
/// </summary>
public class JoinSessionCommand : ICommand<JoinSessionResult>
{
    public Guid SessionId { get; set; }
    /// <summary>
    /// Role assigned when the caller does not set one.
    /// </summary>
    public ParticipantRole Role { get; set; } = ParticipantRole.Engineer;
}

/// <summary>
/// Result of joining a session
/// </summary>
public class JoinSessionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only on success, to the id of the newly created participant record.
    /// </summary>
    public int ParticipantId { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for joining operating sessions
/// </summary>
public class JoinSessionCommandHandler : ICommandHandler<JoinSessionCommand, JoinSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<JoinSessionCommandHandler> _logger;

    public JoinSessionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<JoinSessionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<JoinSessionResult> HandleAsync(JoinSessionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new JoinSessionResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Participants are included because both the duplicate check and the capacity count
            // below read this collection.
            var session = await _context.OperatingSessions
                .Include(s => s.Participants)
                .FirstOrDefaultAsync(s => s.Id == command.SessionId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);

            if (session == null)
            {
                return new JoinSessionResult { Success = false, ErrorMessage = "Session not found" };
            }

            // Only the completed and cancelled states block joining, so a session in any other
            // status, paused included, can be joined.
            if (session.Status == OperatingSessionStatus.Completed || session.Status == OperatingSessionStatus.Cancelled)
            {
                return new JoinSessionResult { Success = false, ErrorMessage = "Cannot join a completed or cancelled session" };
            }

            var userId = _currentUserService.UserId.ToString();

            // Check if user already has an active participant record in this session
            var existingParticipant = session.Participants.FirstOrDefault(p => p.UserId == userId && p.IsActive);
            // Only an active record blocks joining. A user who left earlier gets a fresh
            // participant record instead of reviving the old one.
            if (existingParticipant != null)
            {
                return new JoinSessionResult { Success = false, ErrorMessage = "You are already an active participant in this session" };
            }

            // Only active participants count toward the limit. Example: with MaxParticipants 8,
            // seven active members let one more join, while eight gives "Session is full".
            var activeParticipantCount = session.Participants.Count(p => p.IsActive);
            if (activeParticipantCount >= session.MaxParticipants)
            {
                return new JoinSessionResult { Success = false, ErrorMessage = "Session is full" };
            }

            var participant = SessionParticipant.Create(session.Id, userId, command.Role);
            // The participant is added through the SessionParticipants set, not through the loaded
            // session's collection.
            _context.SessionParticipants.Add(participant);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} joined session {SessionId} as {Role}",
                userId, session.Id, command.Role);

            // ParticipantId is read after the save, so any key generated by the database is
            // already present.
            return new JoinSessionResult { Success = true, ParticipantId = participant.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error joining session {SessionId}", command.SessionId);
            return new JoinSessionResult { Success = false, ErrorMessage = "An error occurred while joining the session" };
        }
    }
}
