/*
 * Lists the current organization's crew members as DTOs wrapped in a Result, sorted by name.
 * Soft-deleted members are excluded unless asked for, and status is filtered in the database
 * query. Role and territory qualification are checked afterwards in memory through entity methods.
 * A missing tenant gives a failed Result, and any exception is logged and also returned as a
 * failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Crew;

/// <summary>
/// Query to list crew members for the current organization.
/// </summary>
public class GetCrewMembersQuery : IQuery<Result<List<CrewMemberDto>>>
{
    public CrewStatus? Status { get; set; }
    public CrewRole? QualifiedRole { get; set; }
    public string? QualifiedTerritory { get; set; }
    /// <summary>
    /// When true, members with DeletedAt set are returned alongside active ones.
    /// </summary>
    public bool IncludeDeleted { get; set; }
}

/// <summary>
/// Handler for GetCrewMembersQuery.
/// </summary>
public class GetCrewMembersQueryHandler : IQueryHandler<GetCrewMembersQuery, Result<List<CrewMemberDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetCrewMembersQueryHandler> _logger;

    public GetCrewMembersQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetCrewMembersQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<List<CrewMemberDto>>> HandleAsync(
        GetCrewMembersQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            // An empty tenant id counts as having no organization, so nothing is queried.
            if (organizationId == Guid.Empty)
            {
                return Result<List<CrewMemberDto>>.Failure("No organization context available");
            }

            var dbQuery = _context.CrewMembers
                .AsNoTracking()
                .Where(c => c.OrganizationId == organizationId);

            if (!query.IncludeDeleted)
            {
                dbQuery = dbQuery.Where(c => c.DeletedAt == null);
            }

            if (query.Status.HasValue)
            {
                // Status is compared by its integer value on both sides.
                dbQuery = dbQuery.Where(c => (int)c.Status == (int)query.Status.Value);
            }

            // Every matching member for the tenant is loaded with no row limit; the role and
            // territory filters below then run in memory because they call entity methods. Where
            // keeps the name order.
            var members = await dbQuery.OrderBy(c => c.Name).ToListAsync(cancellationToken);

            if (query.QualifiedRole.HasValue)
            {
                members = members.Where(c => c.IsQualifiedFor(query.QualifiedRole.Value)).ToList();
            }

            if (!string.IsNullOrWhiteSpace(query.QualifiedTerritory))
            {
                // The territory filter only applies when the value has non-whitespace characters.
                members = members.Where(c => c.IsQualifiedForTerritory(query.QualifiedTerritory)).ToList();
            }

            return Result<List<CrewMemberDto>>.Success(members.Select(CrewMappings.ToDto).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query crew members");
            // The exception message is passed into the failure text returned to the caller.
            return Result<List<CrewMemberDto>>.Failure($"An error occurred: {ex.Message}");
        }
    }
}
