/*
 * Lists the current tenant's non-deleted inspection schedules, optionally narrowed to one piece of
 * equipment and to active schedules. Results are ordered by next due date, loaded with their
 * equipment, and turned into DTOs by the same mapper the create-schedule command uses, so both
 * return the same shape.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Maintenance;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class ListInspectionSchedulesQuery : IQuery<List<InspectionScheduleDto>>
{
    public Guid? EquipmentId { get; init; }
    /// <summary>
    /// Only an explicit true filters; null and false both return active and inactive schedules.
    /// </summary>
    public bool? ActiveOnly { get; init; }
}

public class ListInspectionSchedulesQueryHandler : IQueryHandler<ListInspectionSchedulesQuery, List<InspectionScheduleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListInspectionSchedulesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<InspectionScheduleDto>> HandleAsync(ListInspectionSchedulesQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return new List<InspectionScheduleDto>();

        var q = _context.InspectionSchedules
            .AsNoTracking()
            .Include(s => s.Equipment)
            .Where(s => s.OrganizationId == organizationId && s.DeletedAt == null);

        if (query.EquipmentId.HasValue)
            q = q.Where(s => s.EquipmentId == query.EquipmentId.Value);
        if (query.ActiveOnly == true)
            q = q.Where(s => s.IsActive);

        // Mapping runs in memory after loading, because it calls an ordinary static method.
        var schedules = await q.OrderBy(s => s.NextDueDate).ToListAsync(cancellationToken);
        return schedules.Select(CreateInspectionScheduleCommandHandler.MapToDto).ToList();
    }
}
