/*
 * Returns the current tenant's active, undeleted inspection schedules whose next due date falls
 * between now and a number of days ahead, soonest first, converted to DTOs by the
 * inspection-schedule command handler's mapping. With no tenant the result is an empty list, not
 * an error.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.Maintenance;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance
{
    public class GetUpcomingInspectionsQueryHandler : IQueryHandler<GetUpcomingInspectionsQuery, List<InspectionScheduleDto>>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;

        public GetUpcomingInspectionsQueryHandler(
            IApplicationDbContext context,
            ITenantService tenantService)
        {
            _context = context;
            _tenantService = tenantService;
        }

        public async Task<List<InspectionScheduleDto>> HandleAsync(
            GetUpcomingInspectionsQuery query,
            CancellationToken cancellationToken = default)
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return new List<InspectionScheduleDto>();
            }

            var now = DateTime.UtcNow;
            // Both bounds are inclusive and in UTC. With DaysAhead 7 at Monday 10:00, anything due
            // up to the next Monday 10:00 is returned, but a schedule overdue since 09:00 is not.
            // A negative DaysAhead makes the window empty.
            var cutoff = now.AddDays(query.DaysAhead);

            var schedules = await _context.InspectionSchedules
                .AsNoTracking()
                .Include(s => s.Equipment)
                .Where(s => s.OrganizationId == organizationId
                    && s.DeletedAt == null
                    && s.IsActive
                    && s.NextDueDate.HasValue
                    && s.NextDueDate.Value >= now
                    && s.NextDueDate.Value <= cutoff)
                .OrderBy(s => s.NextDueDate)
                .ToListAsync(cancellationToken);

            return schedules.Select(CreateInspectionScheduleCommandHandler.MapToDto).ToList();
        }
    }
}
