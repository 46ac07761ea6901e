/*
 * Lists the current tenant's ops sessions that are neither completed nor soft-deleted, newest
 * start first, as summary DTOs that each carry a count of active participants. The organization id
 * comes from the tenant service. A missing or empty id returns a failed result with an error
 * message, and no query runs. The participant count is a correlated subquery inside the
 * projection, so it is part of the same database query rather than a separate load of participants
 * per session.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Handler for getting active ops sessions for the current organization
/// </summary>
public class GetActiveOpsSessionsQueryHandler : IQueryHandler<GetActiveOpsSessionsQuery, GetActiveOpsSessionsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetActiveOpsSessionsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<GetActiveOpsSessionsResult> HandleAsync(
        GetActiveOpsSessionsQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.CurrentTenantId;

        // Null and Guid.Empty both mean no tenant. Rejecting them here lets the filter below read
        // organizationId.Value without a null check and never match rows with an empty
        // organization.
        if (organizationId == null || organizationId == Guid.Empty)
        {
            return new GetActiveOpsSessionsResult
            {
                Success = false,
                ErrorMessage = "Organization context not found"
            };
        }

        // Get active sessions (not completed)
        var sessions = await _context.OpsSessions
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId.Value &&
                       s.Status != OpsSessionStatus.Completed &&
                       s.DeletedAt == null)
            .OrderByDescending(s => s.StartedAtUtc)
            .Select(s => new OpsSessionSummaryDto
            {
                Id = s.Id,
                SessionName = s.SessionName,
                Status = s.Status.ToString(),
                LayoutId = s.LayoutId,
                Era = s.Era,
                StartedAtUtc = s.StartedAtUtc,
                ParticipantCount = _context.OpsSessionParticipants
                    .Count(p => p.OpsSessionId == s.Id && p.IsActive)
            })
            .ToListAsync(cancellationToken);

        // An empty list still counts as success, so the only failure this handler reports is a
        // missing organization context.
        return new GetActiveOpsSessionsResult
        {
            Success = true,
            Sessions = sessions
        };
    }
}
