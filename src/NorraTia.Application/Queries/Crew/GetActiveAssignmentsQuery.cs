/*
 * Returns the current organization's active, non-deleted crew assignments as DTOs, newest first,
 * optionally narrowed by train, crew member or connection. The query object carries the optional
 * filters. The handler reads the tenant id, builds one no-tracking EF Core query with the crew
 * member loaded, adds a Where for each filter that has a value, then maps each row. Every outcome,
 * including a missing tenant or an exception, comes back as a Result rather than a thrown error.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Crew;

public class GetActiveAssignmentsQuery : IQuery<Result<List<CrewAssignmentDto>>>
{
    /// <summary>
    /// Each of the three ids is optional, and a null leaves that dimension unfiltered. Ids that are
    /// set combine with AND, so setting TrainId and CrewMemberId returns only that member's
    /// assignments on that train.
    /// </summary>
    public Guid? TrainId { get; set; }
    public Guid? CrewMemberId { get; set; }
    public Guid? ConnectionId { get; set; }
}

public class GetActiveAssignmentsQueryHandler : IQueryHandler<GetActiveAssignmentsQuery, Result<List<CrewAssignmentDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetActiveAssignmentsQueryHandler> _logger;

    public GetActiveAssignmentsQueryHandler(IApplicationDbContext context, ITenantService tenantService, ILogger<GetActiveAssignmentsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<List<CrewAssignmentDto>>> HandleAsync(
        GetActiveAssignmentsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            // An empty tenant id counts as no organization and returns a failure before any
            // database access.
            if (organizationId == Guid.Empty)
            {
                return Result<List<CrewAssignmentDto>>.Failure("No organization context available");
            }

            var queryable = _context.CrewAssignments
                .AsNoTracking()
                .Include(a => a.CrewMember)
                .Where(a => a.OrganizationId == organizationId &&
                           a.Status == CrewAssignmentStatus.Active &&
                           a.DeletedAt == null);

            if (query.TrainId.HasValue)
            {
                queryable = queryable.Where(a => a.TrainId == query.TrainId.Value);
            }

            if (query.CrewMemberId.HasValue)
            {
                queryable = queryable.Where(a => a.CrewMemberId == query.CrewMemberId.Value);
            }

            if (query.ConnectionId.HasValue)
            {
                queryable = queryable.Where(a => a.ConnectionId == query.ConnectionId.Value);
            }

            var assignments = await queryable
                .OrderByDescending(a => a.AssignedAtUtc)
                .ToListAsync(cancellationToken);

            var dtos = assignments.Select(a =>
            {
                // CrewMember was loaded by the Include above, which is why the null-forgiving
                // operator is used here.
                return CrewMappings.ToDto(a, a.CrewMember!);
            }).ToList();

            return Result<List<CrewAssignmentDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query active assignments");
            return Result<List<CrewAssignmentDto>>.Failure($"An error occurred: {ex.Message}");
        }
    }
}
