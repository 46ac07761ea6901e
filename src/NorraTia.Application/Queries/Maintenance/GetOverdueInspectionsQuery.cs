/*
 * Lists the current tenant's active, non-deleted inspection schedules whose next due date has
 * passed, oldest due date first. The query class carries no parameters. The handler gets the
 * organization from the tenant service and loads the matching schedules with their equipment in
 * one read-only query. It then shapes each schedule into a DTO in memory, computing the days
 * overdue from a single captured timestamp.
 */
namespace NorraTia.Application.Queries.Maintenance;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

/// <summary>
/// Query to get overdue inspections.
/// </summary>
public class GetOverdueInspectionsQuery : IQuery<List<OverdueInspectionDto>>
{
}

/// <summary>
/// Handler for GetOverdueInspectionsQuery.
/// </summary>
public class GetOverdueInspectionsQueryHandler : IQueryHandler<GetOverdueInspectionsQuery, List<OverdueInspectionDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetOverdueInspectionsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<OverdueInspectionDto>> HandleAsync(
        GetOverdueInspectionsQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // A Guid.Empty tenant id returns an empty list without querying.
        if (organizationId == Guid.Empty)
        {
            return new List<OverdueInspectionDto>();
        }

        // Captured once so the due-date filter and the DaysOverdue arithmetic use the same
        // instant.
        var now = DateTime.UtcNow;

        var schedules = await _context.InspectionSchedules
            .AsNoTracking()
            .Include(s => s.Equipment)
            .Where(s => s.OrganizationId == organizationId &&
                        s.DeletedAt == null &&
                        s.IsActive &&
                        s.NextDueDate.HasValue &&
                        s.NextDueDate.Value < now)
            .OrderBy(s => s.NextDueDate)
            .ToListAsync(cancellationToken);

        // The int cast truncates toward zero, so a schedule due 2.7 days ago reports 2 and one due
        // less than a day ago reports 0. A missing equipment row yields the placeholder name.
        return schedules.Select(s => new OverdueInspectionDto
        {
            Id = s.Id,
            EquipmentId = s.EquipmentId,
            EquipmentName = s.Equipment != null
                ? $"{s.Equipment.ReportingMark} {s.Equipment.RoadNumber} - {s.Equipment.Name}"
                : "Unknown Equipment",
            InspectionName = s.InspectionName,
            FraRegulation = s.FraRegulation,
            FraInspectionType = s.FraInspectionType,
            RequiredCertificationCode = s.RequiredCertificationCode,
            NextDueDate = s.NextDueDate!.Value,
            DaysOverdue = (int)(now - s.NextDueDate!.Value).TotalDays,
            LastPerformedDate = s.LastPerformedDate
        }).ToList();
    }
}
