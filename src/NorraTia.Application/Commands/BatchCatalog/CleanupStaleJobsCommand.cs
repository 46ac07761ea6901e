/*
 * For the current organization, cancels batch jobs that are still Pending, have zero TotalItems
 * and were created more than one hour ago, then returns how many it cancelled. Matching jobs are
 * loaded in one query and cancelled with a fixed reason. They are saved together, and any
 * exception is logged and returned as a failed Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Command to clean up stale/empty batch catalog jobs (user-initiated)
/// </summary>
public class CleanupStaleJobsCommand : ICommand<Result<int>>
{
}

/// <summary>
/// Handler for cleaning up stale batch catalog jobs
/// </summary>
public class CleanupStaleJobsCommandHandler : ICommandHandler<CleanupStaleJobsCommand, Result<int>>
{
    /// <summary>
    /// Database, tenant and logger services received through the constructor and read only in
    /// HandleAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CleanupStaleJobsCommandHandler> _logger;

    public CleanupStaleJobsCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CleanupStaleJobsCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<int>> HandleAsync(CleanupStaleJobsCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            // An empty Guid means no tenant is resolved, so the handler returns before querying.
            if (organizationId == Guid.Empty)
            {
                return Result<int>.Failure("No organization context available");
            }

            // Find stale jobs: Pending with 0 items, created more than 1 hour ago
            var staleThreshold = DateTime.UtcNow.AddHours(-1);

            // The comparison is strict: with a threshold of 11:00, a job created at 10:59
            // qualifies but one created exactly at 11:00 does not. Soft-deleted jobs and jobs in
            // any other status are never picked up.
            var staleJobs = await _context.BatchCatalogJobs
                .Where(j =>
                    j.OrganizationId == organizationId &&
                    j.DeletedAt == null &&
                    j.Status == BatchCatalogStatus.Pending &&
                    j.TotalItems == 0 &&
                    j.CreatedAt < staleThreshold)
                .ToListAsync(cancellationToken);

            // Each job gets the same reason text and one log entry.
            foreach (var job in staleJobs)
            {
                job.Cancel("Auto-cancelled: stale empty job cleaned up by user");
                _logger.LogInformation("User-initiated cleanup of stale batch job {JobId} (created {CreatedAt})",
                    job.Id, job.CreatedAt);
            }

            // The save is skipped when nothing matched, so a cleanup that finds nothing makes no
            // database write.
            if (staleJobs.Count > 0)
            {
                await _context.SaveChangesAsync(cancellationToken);
            }

            // The count is of jobs cancelled in this call, and it is 0 when none matched.
            return Result<int>.Success(staleJobs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clean up stale batch jobs");
            // The exception message is passed back to the caller inside the failure text.
            return Result<int>.Failure($"An error occurred: {ex.Message}");
        }
    }
}
