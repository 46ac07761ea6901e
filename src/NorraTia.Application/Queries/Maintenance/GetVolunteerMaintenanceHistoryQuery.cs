/*
 * Builds one member's maintenance volunteering record for the current tenant. It first confirms
 * that the membership exists, belongs to the tenant and is not deleted. It then loads that
 * member's undeleted assignments, newest first, and works out the counts and hours from the loaded
 * list in memory. A missing tenant and an unknown membership both yield null, so callers cannot
 * tell the two apart.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance
{
    public class GetVolunteerMaintenanceHistoryQuery : IQuery<VolunteerMaintenanceHistoryDto?>
    {
        public Guid MembershipId { get; set; }
    }

    public class GetVolunteerMaintenanceHistoryQueryHandler : IQueryHandler<GetVolunteerMaintenanceHistoryQuery, VolunteerMaintenanceHistoryDto?>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;

        public GetVolunteerMaintenanceHistoryQueryHandler(
            IApplicationDbContext context,
            ITenantService tenantService)
        {
            _context = context;
            _tenantService = tenantService;
        }

        public async Task<VolunteerMaintenanceHistoryDto?> HandleAsync(
            GetVolunteerMaintenanceHistoryQuery query,
            CancellationToken cancellationToken = default)
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return null;
            }

            // Because this lookup filters by tenant, an ID from another organization returns null
            // rather than that organization's data.
            var membership = await _context.OrganizationMemberships
                .AsNoTracking()
                .Include(m => m.User)
                .FirstOrDefaultAsync(m => m.Id == query.MembershipId
                    && m.OrganizationId == organizationId
                    && m.DeletedAt == null, cancellationToken);

            if (membership == null)
            {
                return null;
            }

            // Status is projected as its enum name, so the counts below compare strings. Every row
            // takes the same volunteer name from the membership loaded above, falling back to
            // "Unknown" when the user or user name is missing.
            var assignments = await _context.VolunteerMaintenanceAssignments
                .AsNoTracking()
                .Where(a => a.MembershipId == query.MembershipId
                    && a.OrganizationId == organizationId
                    && a.DeletedAt == null)
                .OrderByDescending(a => a.AssignedDate)
                .Select(a => new VolunteerAssignmentDto
                {
                    Id = a.Id,
                    OrganizationId = a.OrganizationId,
                    MaintenanceRecordId = a.MaintenanceRecordId,
                    MembershipId = a.MembershipId,
                    VolunteerName = membership.User != null ? membership.User.UserName ?? "Unknown" : "Unknown",
                    Role = a.Role,
                    AssignedDate = a.AssignedDate,
                    HoursWorked = a.HoursWorked,
                    Notes = a.Notes,
                    Status = a.Status.ToString(),
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt
                })
                .ToListAsync(cancellationToken);

            // Calculate statistics
            var completedCount = assignments.Count(a => a.Status == Domain.Enums.Maintenance.VolunteerAssignmentStatus.Completed.ToString());
            // Only Assigned and InProgress count as active, and only Completed counts as
            // completed. Assignments in any other status add to TotalAssignments alone.
            var activeCount = assignments.Count(a => a.Status == Domain.Enums.Maintenance.VolunteerAssignmentStatus.Assigned.ToString() 
                || a.Status == Domain.Enums.Maintenance.VolunteerAssignmentStatus.InProgress.ToString());
            // Assignments with no recorded hours are skipped. For example, Completed with 2.5
            // hours, InProgress with none and Assigned with 1 give 3.5 hours, one completed, two
            // active and three in total.
            var totalHours = assignments.Where(a => a.HoursWorked.HasValue).Sum(a => a.HoursWorked!.Value);

            return new VolunteerMaintenanceHistoryDto
            {
                MembershipId = query.MembershipId,
                VolunteerName = membership.User?.UserName ?? "Unknown",
                TotalHoursWorked = totalHours,
                TotalAssignments = assignments.Count,
                CompletedAssignments = completedCount,
                ActiveAssignments = activeCount,
                Assignments = assignments
            };
        }
    }
}
