/*
 * Lists job assignments that a player could take, meaning active jobs whose mode is Vacant or
 * UnclaimedNpc, for the current tenant. Because the tenant sits on the session, a job is kept only
 * if a session with its OperatingSessionId belongs to that organization. Optional session,
 * category and era filters are ANDed onto that base query. Results are sorted by category and then
 * job code. Any failure is logged and returned as Success false with a fixed message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Simulation;

/// <summary>
/// Query to get available (unclaimed, active) job assignments.
/// </summary>
public class GetAvailableJobsQuery : IQuery<GetAvailableJobsResult>
{
    /// <summary>
    /// Filter by operating session.
    /// </summary>
    public Guid? SessionId { get; set; }

    /// <summary>
    /// Filter by job category.
    /// </summary>
    public JobCategory? Category { get; set; }

    /// <summary>
    /// Filter by era code.
    /// </summary>
    public string? EraCode { get; set; }
}

/// <summary>
/// Result of the get available jobs query.
/// </summary>
public class GetAvailableJobsResult
{
    /// <summary>
    /// Check this flag first; on failure Jobs stays empty.
    /// </summary>
    public bool Success { get; set; }
    public List<JobAssignmentDto> Jobs { get; set; } = [];
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for getting available (unclaimed) job assignments.
/// </summary>
public class GetAvailableJobsQueryHandler : IQueryHandler<GetAvailableJobsQuery, GetAvailableJobsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetAvailableJobsQueryHandler> _logger;

    public GetAvailableJobsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetAvailableJobsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetAvailableJobsResult> HandleAsync(GetAvailableJobsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a tenant there is no way to scope jobs, so no query runs.
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetAvailableJobsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Available jobs: Vacant (no one) or UnclaimedNpc (NPC available to claim)
            var jobsQuery = _context.JobAssignments
                .Where(j => j.IsActive && (j.Mode == JobMode.Vacant || j.Mode == JobMode.UnclaimedNpc))
                .Where(j => _context.OperatingSessions.Any(s =>
                    s.Id == j.OperatingSessionId && s.OrganizationId == tenantId.Value));

            // Each optional filter narrows the query further; leaving all three unset lists every
            // available job of the tenant.
            if (query.SessionId.HasValue)
            {
                // The tenant check above still applies, so a session id from another organization
                // yields an empty list rather than that session's jobs.
                jobsQuery = jobsQuery.Where(j => j.OperatingSessionId == query.SessionId.Value);
            }

            if (query.Category.HasValue)
            {
                jobsQuery = jobsQuery.Where(j => j.JobCategory == query.Category.Value);
            }

            // Null, empty or whitespace-only era codes mean no era filter; any other value must
            // match exactly as stored.
            if (!string.IsNullOrWhiteSpace(query.EraCode))
            {
                jobsQuery = jobsQuery.Where(j => j.EraCode == query.EraCode);
            }

            // Category then job code gives a stable, grouped order; the projection copies scalar
            // columns only, so no navigation data is loaded.
            var jobs = await jobsQuery
                .OrderBy(j => j.JobCategory)
                .ThenBy(j => j.JobCode)
                .Select(j => new JobAssignmentDto
                {
                    Id = j.Id,
                    JobCode = j.JobCode,
                    JobTitle = j.JobTitle,
                    JobCategory = j.JobCategory,
                    EraCode = j.EraCode,
                    RegionCode = j.RegionCode,
                    Mode = j.Mode,
                    NpcTier = j.NpcTier,
                    PlayerId = j.PlayerId,
                    IsActive = j.IsActive
                })
                .ToListAsync(cancellationToken);

            // An empty list is still a success; it means no job currently matches.
            return new GetAvailableJobsResult
            {
                Success = true,
                Jobs = jobs
            };
        }
        catch (Exception ex)
        {
            // The details go to the log only; the caller sees the generic message.
            _logger.LogError(ex, "Error querying available jobs");
            return new GetAvailableJobsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving available jobs"
            };
        }
    }
}
