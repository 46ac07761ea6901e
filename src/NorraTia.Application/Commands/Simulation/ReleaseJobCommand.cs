/*
 * Returns a job the current player holds to NPC control, optionally passing handoff context. The
 * handler requires an organization context and then finds the job only if it is active and its
 * PlayerId equals the caller's id. It calls ReleaseToNpc with the context and saves. Lookup misses
 * and exceptions are returned as failure results rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to release a job back to NPC control
/// </summary>
public class ReleaseJobCommand : ICommand<ReleaseJobResult>
{
    public int JobId { get; set; }
    /// <summary>
    /// Optional text handed to ReleaseToNpc unchanged. It may be null.
    /// </summary>
    public string? HandoffContext { get; set; }
}

/// <summary>
/// Result of releasing a job
/// </summary>
public class ReleaseJobResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for releasing jobs
/// </summary>
public class ReleaseJobCommandHandler : ICommandHandler<ReleaseJobCommand, ReleaseJobResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ReleaseJobCommandHandler> _logger;

    public ReleaseJobCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<ReleaseJobCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ReleaseJobResult> HandleAsync(ReleaseJobCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_tenantService.CurrentTenantId.HasValue)
            {
                return new ReleaseJobResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var userId = _currentUserService.UserId.ToString();

            // Matching PlayerId in the query means only the current holder can release. A missing
            // job, an inactive one and one held by someone else all produce the same message.
            var job = await _context.JobAssignments
                .FirstOrDefaultAsync(j => j.Id == command.JobId && j.PlayerId == userId && j.IsActive, cancellationToken);

            if (job == null)
            {
                return new ReleaseJobResult { Success = false, ErrorMessage = "Job not found or you are not the current player" };
            }

            // The handoff context is handed to the job entity here and persisted by the save that
            // follows.
            job.ReleaseToNpc(command.HandoffContext);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Player {PlayerId} released job {JobCode} back to NPC control",
                userId, job.JobCode);

            return new ReleaseJobResult { Success = true };
        }
        catch (Exception ex)
        {
            // Failures are logged with the requested job id and reported with a generic message.
            _logger.LogError(ex, "Error releasing job {JobId}", command.JobId);
            return new ReleaseJobResult
            {
                Success = false,
                ErrorMessage = "An error occurred while releasing the job"
            };
        }
    }
}
