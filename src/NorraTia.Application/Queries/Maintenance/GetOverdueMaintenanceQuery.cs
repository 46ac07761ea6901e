/*
 * Returns the current tenant's maintenance records whose next due date has passed and that are
 * neither completed nor skipped, earliest due first. The handler gets the organization from the
 * tenant service and filters out soft-deleted rows. It projects straight to DTOs inside the
 * database query. The status is forced to overdue, and the completion date and performer name are
 * blanked rather than copied.
 */
namespace NorraTia.Application.Queries.Maintenance;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

/// <summary>
/// Query to get overdue maintenance records.
/// </summary>
public class GetOverdueMaintenanceQuery : IQuery<List<MaintenanceRecordDto>>
{
}

/// <summary>
/// Handler for GetOverdueMaintenanceQuery.
/// </summary>
public class GetOverdueMaintenanceQueryHandler : IQueryHandler<GetOverdueMaintenanceQuery, List<MaintenanceRecordDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetOverdueMaintenanceQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<MaintenanceRecordDto>> HandleAsync(
        GetOverdueMaintenanceQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // Guid.Empty from the tenant service short-circuits to an empty list.
        if (organizationId == Guid.Empty)
        {
            return new List<MaintenanceRecordDto>();
        }

        // The comparison below is strict, so a record due at exactly this instant is not yet
        // overdue.
        var now = DateTime.UtcNow;

        // The public id is "MAINT-" plus the first eight characters of the id's string form, which
        // for a standard Guid string are the hex digits before the first hyphen. Status reads
        // "Overdue" whatever the stored value is, which can be any status other than Completed or
        // Skipped.
        return await _context.MaintenanceRecords
            .AsNoTracking()
            .Include(m => m.InventoryItem)
            .Where(m => m.OrganizationId == organizationId &&
                        m.DeletedAt == null &&
                        m.NextDueDate.HasValue &&
                        m.NextDueDate.Value < now &&
                        m.Status != Domain.Enums.MaintenanceStatus.Completed &&
                        m.Status != Domain.Enums.MaintenanceStatus.Skipped)
            .OrderBy(m => m.NextDueDate)
            .Select(m => new MaintenanceRecordDto
            {
                Id = m.Id,
                PublicId = $"MAINT-{m.Id.ToString().Substring(0, 8)}",
                OrganizationId = m.OrganizationId,
                InventoryItemId = m.InventoryItemId,
                InventoryItemName = m.InventoryItem != null
                    ? $"{m.InventoryItem.ReportingMark} {m.InventoryItem.RoadNumber} - {m.InventoryItem.Name}"
                    : "Unknown Item",
                MaintenanceType = m.MaintenanceType.ToString(),
                Description = m.Description,
                ScheduledDate = m.ScheduledDate,
                CompletedDate = null,
                NextDueDate = m.NextDueDate,
                EstimatedCost = m.EstimatedCost,
                ActualCost = m.ActualCost,
                TechnicianNotes = m.TechnicianNotes,
                PartsUsed = m.PartsUsed,
                Status = "Overdue",
                PerformedBy = m.PerformedBy,
                PerformedByName = null,
                CreatedAt = m.CreatedAt,
                UpdatedAt = m.UpdatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
