/*
 * Fetches the full detail of one job assignment by its integer id, including NPC and player timing
 * and handoff context. The job must be active and belong to a session owned by the current tenant;
 * otherwise the result is a failure saying it was not found. A missing tenant and any thrown
 * exception also come back as Success false with a message, and exceptions are logged with the job
 * id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Simulation;

/// <summary>
/// Query to get detailed information about a specific job assignment.
/// </summary>
public class GetJobDetailQuery : IQuery<GetJobDetailResult>
{
    /// <summary>
    /// Job assignment ID.
    /// </summary>
    public int JobId { get; set; }
}

/// <summary>
/// Result of the get job detail query.
/// </summary>
public class GetJobDetailResult
{
    /// <summary>
    /// Job is set only when Success is true.
    /// </summary>
    public bool Success { get; set; }
    public JobAssignmentDetailDto? Job { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for getting job assignment details.
/// </summary>
public class GetJobDetailQueryHandler : IQueryHandler<GetJobDetailQuery, GetJobDetailResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetJobDetailQueryHandler> _logger;

    public GetJobDetailQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetJobDetailQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetJobDetailResult> HandleAsync(GetJobDetailQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without an organization context nothing is queried.
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetJobDetailResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The id, active and ownership conditions are combined, so one database query both
            // finds and authorizes the row. Ownership goes through the session because the job
            // itself carries only OperatingSessionId.
            var job = await _context.JobAssignments
                .Where(j => j.Id == query.JobId && j.IsActive)
                .Where(j => _context.OperatingSessions.Any(s =>
                    s.Id == j.OperatingSessionId && s.OrganizationId == tenantId.Value))
                .Select(j => new JobAssignmentDetailDto
                {
                    Id = j.Id,
                    OperatingSessionId = j.OperatingSessionId,
                    JobCode = j.JobCode,
                    JobTitle = j.JobTitle,
                    JobCategory = j.JobCategory,
                    EraCode = j.EraCode,
                    RegionCode = j.RegionCode,
                    Mode = j.Mode,
                    NpcPersonaId = j.NpcPersonaId,
                    NpcTier = j.NpcTier,
                    NpcStartedAtUtc = j.NpcStartedAtUtc,
                    PlayerId = j.PlayerId,
                    PlayerClaimedAtUtc = j.PlayerClaimedAtUtc,
                    PlayerLastActivityAtUtc = j.PlayerLastActivityAtUtc,
                    IdleTimeoutMinutes = j.IdleTimeoutMinutes,
                    HandoffContext = j.HandoffContext,
                    IsActive = j.IsActive
                })
                .FirstOrDefaultAsync(cancellationToken);

            // A job that does not exist, is inactive, or belongs to another organization all end
            // here with the same message, so callers cannot tell these cases apart.
            if (job == null)
            {
                return new GetJobDetailResult
                {
                    Success = false,
                    ErrorMessage = "Job assignment not found"
                };
            }

            return new GetJobDetailResult
            {
                Success = true,
                Job = job
            };
        }
        catch (Exception ex)
        {
            // The JobId is logged as a structured property, which lets failures be traced per job.
            _logger.LogError(ex, "Error getting job detail for {JobId}", query.JobId);
            return new GetJobDetailResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving job details"
            };
        }
    }
}
