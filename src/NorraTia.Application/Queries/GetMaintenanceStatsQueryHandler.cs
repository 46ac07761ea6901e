/*
 * Computes maintenance statistics for one rolling stock item, limited to the current tenant's
 * organization. It loads the item's non-deleted maintenance records into memory in one untracked
 * query, then derives every count, total, date and grouping from that list in memory.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries;

/// <summary>
/// Handler for getting maintenance statistics for rolling stock
/// </summary>
public class GetMaintenanceStatsQueryHandler : IQueryHandler<GetMaintenanceStatsQuery, MaintenanceStatsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetMaintenanceStatsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<MaintenanceStatsDto> HandleAsync(
        GetMaintenanceStatsQuery query,
        CancellationToken cancellationToken)
    {
        // The organization comes from the tenant service, not from the query, so records from
        // other organizations sharing the item id are excluded.
        var organizationId = _tenantService.GetCurrentTenantId();

        // Get all maintenance records for this rolling stock
        var maintenances = await _context.MaintenanceRecords
            .AsNoTracking()
            .Where(m => m.InventoryItemId == query.RollingStockId
                     && m.OrganizationId == organizationId
                     && m.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Captured once so the overdue and next-due checks compare against the same instant; a
        // record due exactly at now counts in neither.
        var now = DateTime.UtcNow;

        // With no records, counts and cost are zero, both dates are null and both dictionaries are
        // empty. Null ActualCost adds 0. CostByMonth keys on month number 1–12 only, so March of
        // different years share one entry, and it includes any record with a CompletedDate
        // regardless of status.
        return new MaintenanceStatsDto
        {
            TotalMaintenance = maintenances.Count,
            CompletedMaintenance = maintenances.Count(m => m.Status == Domain.Enums.MaintenanceStatus.Completed),
            ScheduledMaintenance = maintenances.Count(m => m.Status == Domain.Enums.MaintenanceStatus.Scheduled),
            OverdueMaintenance = maintenances.Count(m =>
                m.NextDueDate.HasValue &&
                m.NextDueDate.Value < now &&
                m.Status != Domain.Enums.MaintenanceStatus.Completed &&
                m.Status != Domain.Enums.MaintenanceStatus.Cancelled),
            TotalCost = maintenances.Sum(m => m.ActualCost ?? 0),
            LastMaintenanceDate = maintenances
                .Where(m => m.Status == Domain.Enums.MaintenanceStatus.Completed && m.CompletedDate.HasValue)
                .OrderByDescending(m => m.CompletedDate)
                .Select(m => m.CompletedDate)
                .FirstOrDefault(),
            NextMaintenanceDate = maintenances
                .Where(m => m.NextDueDate.HasValue && m.NextDueDate.Value > now)
                .OrderBy(m => m.NextDueDate)
                .Select(m => m.NextDueDate)
                .FirstOrDefault(),
            MaintenanceByType = maintenances
                .GroupBy(m => m.MaintenanceType.ToString())
                .ToDictionary(g => g.Key, g => g.Count()),
            CostByMonth = maintenances
                .Where(m => m.CompletedDate.HasValue)
                .GroupBy(m => m.CompletedDate!.Value.Month)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.ActualCost ?? 0))
        };
    }
}
