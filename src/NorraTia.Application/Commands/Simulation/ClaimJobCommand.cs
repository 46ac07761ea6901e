/*
 * Handles a player's request to take over an active job assignment from NPC control, returning a
 * success flag or an error message rather than throwing. The handler requires an organization
 * context, loads the active assignment by its integer id, refuses one already in player mode, then
 * hands the caller's id to the job and saves. Every failure, including unexpected exceptions,
 * becomes a result with an error message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to claim a job (switch from NPC to player control)
/// </summary>
public class ClaimJobCommand : ICommand<ClaimJobResult>
{
    /// <summary>
    /// Integer key of the job assignment. Only an assignment whose IsActive flag is set will match.
    /// </summary>
    public int JobId { get; set; }
}

/// <summary>
/// Result of claiming a job
/// </summary>
public class ClaimJobResult
{
    /// <summary>
    /// True only when the claim was saved. On failure, ErrorMessage says why.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for claiming jobs
/// </summary>
public class ClaimJobCommandHandler : ICommandHandler<ClaimJobCommand, ClaimJobResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ClaimJobCommandHandler> _logger;

    public ClaimJobCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<ClaimJobCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ClaimJobResult> HandleAsync(ClaimJobCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing organization context ends the call before any database read.
            if (!_tenantService.CurrentTenantId.HasValue)
            {
                return new ClaimJobResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // An inactive assignment is treated the same as one that does not exist, so both get
            // the same message.
            var job = await _context.JobAssignments
                .FirstOrDefaultAsync(j => j.Id == command.JobId && j.IsActive, cancellationToken);

            if (job == null)
            {
                return new ClaimJobResult { Success = false, ErrorMessage = "Job assignment not found or inactive" };
            }

            // Any job already in player mode is rejected, including one the calling user already
            // holds, so a repeated claim by the same player also fails.
            if (job.Mode == Domain.Enums.JobMode.Player)
            {
                return new ClaimJobResult { Success = false, ErrorMessage = "Job is already claimed by another player" };
            }

            // ReleaseJobCommandHandler matches PlayerId against this same ToString form, so the
            // two handlers must derive the id the same way.
            var userId = _currentUserService.UserId.ToString();
            job.ClaimByPlayer(userId);

            // The change made by ClaimByPlayer on the tracked entity is persisted only by this
            // save.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Player {PlayerId} claimed job {JobCode} ({JobTitle})",
                userId, job.JobCode, job.JobTitle);

            return new ClaimJobResult { Success = true };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged and turned into a generic failure
            // result instead of propagating.
            _logger.LogError(ex, "Error claiming job {JobId}", command.JobId);
            return new ClaimJobResult
            {
                Success = false,
                ErrorMessage = "An error occurred while claiming the job"
            };
        }
    }
}
