/*
 * Builds a summary of volunteer maintenance work for the current tenant. It loads every
 * non-deleted assignment once, with its membership and user, and computes all the totals and the
 * top-volunteer list in memory from that single list. Completed assignments supply the hours and
 * the ranking, assigned or in-progress ones supply the active count, and every loaded assignment
 * counts toward the number of distinct volunteers.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class GetVolunteerMaintenanceSummaryQueryHandler : IQueryHandler<GetVolunteerMaintenanceSummaryQuery, VolunteerMaintenanceSummaryDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetVolunteerMaintenanceSummaryQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<VolunteerMaintenanceSummaryDto> HandleAsync(GetVolunteerMaintenanceSummaryQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no current tenant, a freshly constructed DTO is returned and no database query
        // runs.
        if (organizationId == Guid.Empty)
            return new VolunteerMaintenanceSummaryDto();

        // Materialising once means the later filters, sums and groupings all run over this
        // in-memory list rather than issuing further queries.
        var allAssignments = await _context.VolunteerMaintenanceAssignments
            .AsNoTracking()
            .Include(a => a.Membership)
                .ThenInclude(m => m.User)
            .Where(a => a.OrganizationId == organizationId && a.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var completedAssignments = allAssignments.Where(a => a.Status == VolunteerAssignmentStatus.Completed).ToList();
        var activeAssignments = allAssignments.Where(a => a.Status == VolunteerAssignmentStatus.Assigned || a.Status == VolunteerAssignmentStatus.InProgress).ToList();

        // Assignments with no hours recorded add nothing.
        var totalHours = completedAssignments.Where(a => a.HoursWorked.HasValue).Sum(a => a.HoursWorked!.Value);
        // Counts distinct memberships across every loaded assignment, whatever its status, so a
        // volunteer with only non-completed work is still counted.
        var uniqueVolunteers = allAssignments.Select(a => a.MembershipId).Distinct().Count();

        var topVolunteers = allAssignments
            .Where(a => a.Status == VolunteerAssignmentStatus.Completed)
            .GroupBy(a => new { a.MembershipId, VolunteerName = a.Membership?.User?.UserName ?? "Unknown" })
            .Select(g => new TopVolunteerDto
            {
                MembershipId = g.Key.MembershipId,
                VolunteerName = g.Key.VolunteerName,
                TotalHoursWorked = g.Where(a => a.HoursWorked.HasValue).Sum(a => a.HoursWorked!.Value),
                CompletedAssignments = g.Count()
            })
            .OrderByDescending(v => v.TotalHoursWorked)
            .Take(query.TopCount)
            .ToList();

        return new VolunteerMaintenanceSummaryDto
        {
            TotalHoursWorked = totalHours,
            TotalActiveAssignments = activeAssignments.Count,
            TotalCompletedAssignments = completedAssignments.Count,
            TotalVolunteers = uniqueVolunteers,
            TopVolunteers = topVolunteers
        };
    }
}
