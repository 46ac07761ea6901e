/*
 * Returns one crew member's assignment history within the current organization as DTOs wrapped in
 * a Result, newest first. The tenant id from ITenantService is combined with the crew member id
 * and a soft-delete filter; optional date bounds narrow the rows, and the count is capped before
 * mapping. Any exception is logged and returned as a failed Result instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Mapping.Crew;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Crew;

/// <summary>
/// Handler for GetCrewHistoryQuery.
/// </summary>
public class GetCrewHistoryQueryHandler : IQueryHandler<GetCrewHistoryQuery, Result<List<CrewAssignmentDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetCrewHistoryQueryHandler> _logger;

    public GetCrewHistoryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetCrewHistoryQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<List<CrewAssignmentDto>>> HandleAsync(
        GetCrewHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            // An empty tenant id counts as having no organization, so the handler fails before
            // touching the database.
            if (organizationId == Guid.Empty)
            {
                return Result<List<CrewAssignmentDto>>.Failure("No organization context available");
            }

            // Caps the row count: a Limit of 0 or -5 becomes 100, 250 stays 250, and 5000 is cut
            // to 1000.
            var limit = query.Limit <= 0 ? 100 : Math.Min(query.Limit, 1000);

            var dbQuery = _context.CrewAssignments
                .AsNoTracking()
                .Include(a => a.CrewMember)
                .Where(a => a.OrganizationId == organizationId
                    && a.CrewMemberId == query.CrewMemberId
                    && a.DeletedAt == null);

            if (query.FromDate.HasValue)
            {
                // Both date bounds are inclusive and compare against AssignedAtUtc.
                dbQuery = dbQuery.Where(a => a.AssignedAtUtc >= query.FromDate.Value);
            }

            if (query.ToDate.HasValue)
            {
                dbQuery = dbQuery.Where(a => a.AssignedAtUtc <= query.ToDate.Value);
            }

            var assignments = await dbQuery
                .OrderByDescending(a => a.AssignedAtUtc)
                .Take(limit)
                .ToListAsync(cancellationToken);

            return Result<List<CrewAssignmentDto>>.Success(assignments
                .Select(a => CrewMappings.ToDto(a, a.CrewMember))
                .ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query crew history for {CrewMemberId}", query.CrewMemberId);
            // The exception message is passed into the failure text returned to the caller.
            return Result<List<CrewAssignmentDto>>.Failure($"An error occurred: {ex.Message}");
        }
    }
}
