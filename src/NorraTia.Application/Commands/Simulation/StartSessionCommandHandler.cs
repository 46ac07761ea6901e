/*
 * Starts an operating session on behalf of its host: the handler checks the tenant, loads the
 * session scoped to that tenant, confirms the caller is the host, calls Start with the requested
 * episode and saves. Each refusal or failure is reported through StartSessionResult with Success
 * false and a message instead of a thrown exception.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Start an operating session
/// </summary>
public class StartSessionCommandHandler : ICommandHandler<StartSessionCommand, StartSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<StartSessionCommandHandler> _logger;

    public StartSessionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<StartSessionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<StartSessionResult> HandleAsync(
        StartSessionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
                return new StartSessionResult { Success = false, ErrorMessage = "Organization context not found" };

            // Matching on organization and DeletedAt means a session from another tenant, or a
            // soft-deleted one, is reported as not found.
            var session = await _context.OperatingSessions
                .FirstOrDefaultAsync(s =>
                    s.Id == command.SessionId &&
                    s.OrganizationId == tenantId.Value &&
                    s.DeletedAt == null,
                    cancellationToken);

            if (session == null)
                return new StartSessionResult { Success = false, ErrorMessage = "Session not found" };

            // HostUserId is compared as a string, so UserId is converted with ToString before the
            // host check.
            var userId = _currentUserService.UserId.ToString();
            if (session.HostUserId != userId)
                return new StartSessionResult { Success = false, ErrorMessage = "Only the session host can start the session" };

            session.Start(command.EpisodeId);

            // Saving before logging means the success entry is written only once the change is
            // persisted.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Started operating session {SessionId} with episode {EpisodeId}",
                session.Id, command.EpisodeId);

            return new StartSessionResult { Success = true };
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from anywhere in the try block is returned with its own
            // message and is not logged.
            return new StartSessionResult { Success = false, ErrorMessage = ex.Message };
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the session id and replaced by a generic message
            // for the caller.
            _logger.LogError(ex, "Error starting session {SessionId}", command.SessionId);
            return new StartSessionResult { Success = false, ErrorMessage = "An error occurred while starting the session" };
        }
    }
}
