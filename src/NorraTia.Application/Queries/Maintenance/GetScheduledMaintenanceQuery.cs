/*
 * Lists the current tenant's scheduled maintenance that falls between now and a configurable
 * number of days ahead, soonest first. The query carries the window length. The handler gets the
 * organization from the tenant service and computes both window bounds from one timestamp. It
 * projects matching non-deleted records with status Scheduled directly to DTOs in the database
 * query, copying status and dates as stored.
 */
namespace NorraTia.Application.Queries.Maintenance;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

/// <summary>
/// Query to get upcoming scheduled maintenance.
/// </summary>
public class GetScheduledMaintenanceQuery : IQuery<List<MaintenanceRecordDto>>
{
    /// <summary>
    /// Window length in days, 90 unless set. It is added to the current UTC time to give the upper
    /// bound.
    /// </summary>
    public int MaxDaysAhead { get; set; } = 90;
}

/// <summary>
/// Handler for GetScheduledMaintenanceQuery.
/// </summary>
public class GetScheduledMaintenanceQueryHandler : IQueryHandler<GetScheduledMaintenanceQuery, List<MaintenanceRecordDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetScheduledMaintenanceQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<MaintenanceRecordDto>> HandleAsync(
        GetScheduledMaintenanceQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // Guid.Empty from the tenant service returns an empty list without querying.
        if (organizationId == Guid.Empty)
        {
            return new List<MaintenanceRecordDto>();
        }

        var now = DateTime.UtcNow;
        // Both bounds are inclusive, so 90 days from noon today admits records up to noon ninety
        // days on. A negative MaxDaysAhead puts maxDate before now, which leaves the result empty.
        var maxDate = now.AddDays(query.MaxDaysAhead);

        // Records with no scheduled date are excluded, and so are past-dated ones still marked
        // Scheduled.
        return await _context.MaintenanceRecords
            .AsNoTracking()
            .Include(m => m.InventoryItem)
            .Where(m => m.OrganizationId == organizationId &&
                        m.DeletedAt == null &&
                        m.Status == Domain.Enums.MaintenanceStatus.Scheduled &&
                        m.ScheduledDate.HasValue &&
                        m.ScheduledDate.Value >= now &&
                        m.ScheduledDate.Value <= maxDate)
            .OrderBy(m => m.ScheduledDate)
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
                CompletedDate = m.CompletedDate,
                NextDueDate = m.NextDueDate,
                EstimatedCost = m.EstimatedCost,
                ActualCost = m.ActualCost,
                TechnicianNotes = m.TechnicianNotes,
                PartsUsed = m.PartsUsed,
                Status = m.Status.ToString(),
                PerformedBy = m.PerformedBy,
                PerformedByName = null,
                CreatedAt = m.CreatedAt,
                UpdatedAt = m.UpdatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
