/*
 * Lists the current tenant's volunteer maintenance assignments that are not soft-deleted, most
 * recently assigned first. The list can be narrowed by maintenance record, by membership, or by
 * both. The handler stacks the filters on one query and projects each row into a DTO whose
 * volunteer name comes from the membership's user.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class ListVolunteerAssignmentsQuery : IQuery<List<VolunteerAssignmentDto>>
{
    /// <summary>
    /// Null means no filter on that field. Setting both ids keeps only assignments that match both.
    /// </summary>
    public Guid? MaintenanceRecordId { get; set; }
    public Guid? MembershipId { get; set; }
}

public class ListVolunteerAssignmentsQueryHandler : IQueryHandler<ListVolunteerAssignmentsQuery, List<VolunteerAssignmentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListVolunteerAssignmentsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<VolunteerAssignmentDto>> HandleAsync(ListVolunteerAssignmentsQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // Without a tenant, the result is an empty list.
        if (organizationId == Guid.Empty)
        {
            return new List<VolunteerAssignmentDto>();
        }

        var dbQuery = _context.VolunteerMaintenanceAssignments
            .AsNoTracking()
            .Include(a => a.Membership)
                .ThenInclude(m => m.User)
            .Where(a => a.OrganizationId == organizationId && a.DeletedAt == null);

        // Each Where adds to the query, so the filters combine with AND.
        if (query.MaintenanceRecordId.HasValue)
        {
            dbQuery = dbQuery.Where(a => a.MaintenanceRecordId == query.MaintenanceRecordId.Value);
        }

        if (query.MembershipId.HasValue)
        {
            dbQuery = dbQuery.Where(a => a.MembershipId == query.MembershipId.Value);
        }

        // VolunteerName is "Unknown" when the membership, its user or the user name is null.
        // Status is sent as the enum member's name.
        return await dbQuery
            .OrderByDescending(a => a.AssignedDate)
            .Select(a => new VolunteerAssignmentDto
            {
                Id = a.Id,
                OrganizationId = a.OrganizationId,
                MaintenanceRecordId = a.MaintenanceRecordId,
                MembershipId = a.MembershipId,
                VolunteerName = a.Membership != null && a.Membership.User != null
                    ? a.Membership.User.UserName ?? "Unknown"
                    : "Unknown",
                Role = a.Role,
                AssignedDate = a.AssignedDate,
                HoursWorked = a.HoursWorked,
                Notes = a.Notes,
                Status = a.Status.ToString(),
                CreatedAt = a.CreatedAt,
                UpdatedAt = a.UpdatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
