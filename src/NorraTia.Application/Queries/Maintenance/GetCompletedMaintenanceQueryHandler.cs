/*
 * Returns the current tenant's completed, non-deleted maintenance records as DTOs, with the most
 * recently completed first. It can keep only records completed on or after a cutoff, and it
 * returns at most MaxRecords of them. The tenant id comes from the tenant service. When that id is
 * empty, the handler returns an empty list without querying. Filtering, ordering, limiting and
 * projection are built as one EF Core query and run once by ToListAsync.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

/// <summary>
/// Handler for GetCompletedMaintenanceQuery
/// </summary>
public class GetCompletedMaintenanceQueryHandler : IQueryHandler<GetCompletedMaintenanceQuery, List<MaintenanceRecordDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCompletedMaintenanceQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<MaintenanceRecordDto>> HandleAsync(GetCompletedMaintenanceQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no resolved tenant the result is empty, so records are never returned without an
        // organization filter.
        if (organizationId == Guid.Empty)
        {
            return new List<MaintenanceRecordDto>();
        }

        var q = _context.MaintenanceRecords
            .AsNoTracking()
            .Include(m => m.InventoryItem)
            .Where(m => m.OrganizationId == organizationId
                   && m.DeletedAt == null
                   && m.Status == Domain.Enums.MaintenanceStatus.Completed);

        if (query.CompletedAfter.HasValue)
        {
            // The cutoff is inclusive: a record completed exactly at CompletedAfter is kept.
            q = q.Where(m => m.CompletedDate >= query.CompletedAfter.Value);
        }

        // Sorting before Take keeps the newest completions, so MaxRecords 50 returns the 50 latest
        // and 0 returns none. PublicId takes the first 8 characters of the Guid string, for
        // example "MAINT-3f2a9c1b". Records with no inventory item are shown as "Unknown Item".
        return await q
            .OrderByDescending(m => m.CompletedDate)
            .Take(query.MaxRecords)
            .Select(m => new MaintenanceRecordDto
            {
                Id = m.Id,
                PublicId = $"MAINT-{m.Id.ToString().Substring(0, 8)}",
                OrganizationId = m.OrganizationId,
                InventoryItemId = m.InventoryItemId,
                InventoryItemName = m.InventoryItem != null ? $"{m.InventoryItem.ReportingMark} {m.InventoryItem.RoadNumber} - {m.InventoryItem.Name}" : "Unknown Item",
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
