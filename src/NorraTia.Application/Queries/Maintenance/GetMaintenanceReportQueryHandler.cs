/*
 * Builds the maintenance dashboard report for the current tenant. Two queries load the
 * organization's non-deleted maintenance records, with their inventory items, and its non-deleted
 * parts; all filtering, grouping and totals then run in memory. The day-range window drives total
 * cost, schedule compliance, the cost breakdowns and the history list. The overdue, upcoming and
 * monthly trend figures read every loaded record instead. Static helpers turn equipment type text
 * into icon classes and days-until-due into priority labels and badge classes.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class GetMaintenanceReportQueryHandler : IQueryHandler<GetMaintenanceReportQuery, MaintenanceDashboardReportDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetMaintenanceReportQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<MaintenanceDashboardReportDto> HandleAsync(GetMaintenanceReportQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // Without a tenant the handler returns an empty report and never touches the database.
        if (organizationId == Guid.Empty)
        {
            return new MaintenanceDashboardReportDto();
        }

        var now = DateTime.UtcNow;
        // With a DayRange of 30, startDate is 30 days before now. The window has no upper bound,
        // so records scheduled in the future also fall inside it.
        var startDate = now.AddDays(-query.DayRange);

        // The query is not narrowed by date, because the overdue, upcoming and trend figures need
        // records outside the requested window.
        var allMaintenanceRecords = await _context.MaintenanceRecords
            .AsNoTracking()
            .Include(m => m.InventoryItem)
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // A record is in the window if either its completed or its scheduled date is on or after
        // startDate. A record with neither date is left out.
        var filteredRecords = allMaintenanceRecords.Where(r =>
        (r.CompletedDate.HasValue && r.CompletedDate.Value >= startDate) ||
        (r.ScheduledDate.HasValue && r.ScheduledDate.Value >= startDate)).ToList();

        var completedRecords = filteredRecords.Where(r => r.Status == MaintenanceStatus.Completed).ToList();
        // Cost falls back from actual to estimated to zero. For example, a record with no actual
        // cost and an estimate of 200 adds 200.
        var totalCost = completedRecords.Sum(r => r.ActualCost ?? r.EstimatedCost ?? 0);

        // Only records still in Scheduled status count as overdue or upcoming. Upcoming covers now
        // through 30 days ahead, with both ends inclusive.
        var overdueList = allMaintenanceRecords.Where(r => r.Status == MaintenanceStatus.Scheduled && r.ScheduledDate.HasValue && r.ScheduledDate.Value < now).ToList();
        var upcomingList = allMaintenanceRecords.Where(r => r.Status == MaintenanceStatus.Scheduled && r.ScheduledDate.HasValue && r.ScheduledDate.Value >= now && r.ScheduledDate.Value <= now.AddDays(30)).ToList();

        int totalTotalScheduled = filteredRecords.Count(r => r.ScheduledDate.HasValue);
        int totalTotalCompleted = filteredRecords.Count(r => r.ScheduledDate.HasValue && r.Status == MaintenanceStatus.Completed);
        // Both counts take only scheduled records, as the monthly trend does, so the figure stays
        // within 100; with nothing scheduled it reports 100. Example: 3 completed of 4 scheduled
        // gives (int)75.0 = 75.
        int scheduleCompliance = totalTotalScheduled > 0 ? (int)((decimal)totalTotalCompleted / totalTotalScheduled * 100) : 100;

        // Parts are not date-filtered. Stock value is current stock times unit cost, summed over
        // every part.
        var parts = await _context.MaintenanceParts.AsNoTracking().Where(p => p.OrganizationId == organizationId && p.DeletedAt == null).ToListAsync(cancellationToken);
        int lowStockParts = parts.Count(p => p.IsLowStock);
        decimal partsValue = parts.Sum(p => p.CurrentStock * p.UnitCost);

        // This groups completed records by maintenance type name and keeps the five costliest.
        // Each percentage is measured against the full completed total, so the five may add up to
        // less than 100. Truncation also drops fractions: 150 of 400 gives 37.
        var costByCategory = completedRecords
            .GroupBy(r => r.MaintenanceType.ToString())
            .Select(g => new { Type = g.Key, Amount = g.Sum(r => r.ActualCost ?? r.EstimatedCost ?? 0) })
            .OrderByDescending(x => x.Amount)
            .Take(5)
            .ToList();

        // These three arrays run in parallel and are indexed by rank. The modulo keeps any index
        // in range.
        var categoryColors = new[] { "text-primary-400", "text-green-400", "text-purple-400", "text-red-400", "text-amber-400" };
        var categoryBarColors = new[] { "bg-brand-primary", "bg-green-500", "bg-purple-500", "bg-red-500", "bg-amber-500" };
        var categoryIcons = new[] { "fas fa-boxes", "fas fa-user-clock", "fas fa-calendar-check", "fas fa-exclamation-triangle", "fas fa-cogs" };

        var costByCategoryDtos = costByCategory.Select((c, i) => new CostBreakdownDto
        {
            Name = c.Type,
            Amount = c.Amount,
            Percentage = totalCost > 0 ? (int)((c.Amount / totalCost) * 100) : 0,
            Icon = categoryIcons[i % categoryIcons.Length],
            Color = categoryColors[i % categoryColors.Length],
            BarColor = categoryBarColors[i % categoryBarColors.Length]
        }).ToList();

        // Records without an inventory item are left out of this grouping. Their cost still counts
        // in the totalCost denominator, so these percentages can add up to less than 100.
        var equipmentCosts = completedRecords
            .Where(r => r.InventoryItem != null)
            .GroupBy(r => r.InventoryItem!.Type.ToString())
            .Select(g => new { Type = g.Key, Amount = g.Sum(r => r.ActualCost ?? r.EstimatedCost ?? 0) })
            .OrderByDescending(x => x.Amount)
            .Take(5)
            .Select((c, i) => new CostBreakdownDto
            {
                Name = c.Type,
                Amount = c.Amount,
                Percentage = totalCost > 0 ? (int)((c.Amount / totalCost) * 100) : 0,
                Icon = GetEquipmentIcon(c.Type),
                Color = categoryColors[i % categoryColors.Length],
                BarColor = categoryBarColors[i % categoryBarColors.Length]
            }).ToList();

        // OverdueCount reports the whole list, but only the first ten records in loaded order
        // become items. DaysOverdue is truncated, so 2.9 days shows as 2.
        var overdueItems = overdueList.Take(10).Select(r => new MaintenanceItemDto
        {
            Id = r.Id,
            ItemName = r.InventoryItem?.Name ?? "Unknown",
            MaintenanceType = r.MaintenanceType.ToString(),
            DueDate = r.ScheduledDate?.ToString("MMM d, yyyy") ?? "",
            DaysOverdue = r.ScheduledDate.HasValue ? (int)(now - r.ScheduledDate.Value).TotalDays : 0,
            EstimatedCost = r.EstimatedCost ?? 0,
            Icon = GetEquipmentIcon(r.InventoryItem?.Type.ToString()),
            Color = "text-red-400"
        }).ToList();

        // DaysUntil is truncated like DaysOverdue, while priority compares the fractional day
        // difference. At 7.5 days, for example, DaysUntil shows 7 but the priority is Medium.
        var upcomingItems = upcomingList.Take(10).Select(r => new MaintenanceItemDto
        {
            Id = r.Id,
            ItemName = r.InventoryItem?.Name ?? "Unknown",
            MaintenanceType = r.MaintenanceType.ToString(),
            DueDate = r.ScheduledDate?.ToString("MMM d, yyyy") ?? "",
            DaysUntil = r.ScheduledDate.HasValue ? (int)(r.ScheduledDate.Value - now).TotalDays : 0,
            EstimatedCost = r.EstimatedCost ?? 0,
            Priority = GetPriority(r.ScheduledDate, now),
            PriorityClass = GetPriorityClass(r.ScheduledDate, now),
            Icon = GetEquipmentIcon(r.InventoryItem?.Type.ToString()),
            Color = categoryColors[0]
        }).ToList();

        // History takes the first ten completed records from the window. Every one of them is
        // Completed, so a single success badge class fits them all.
        var historyItems = completedRecords.Take(10).Select(r => new MaintenanceHistoryItemDto
        {
            Date = r.CompletedDate?.ToString("MMM d, yyyy") ?? "",
            ItemName = r.InventoryItem?.Name ?? "Unknown",
            Type = r.MaintenanceType.ToString(),
            Description = r.Description ?? "",
            Cost = r.ActualCost ?? r.EstimatedCost ?? 0,
            Status = r.Status.ToString(),
            StatusClass = "badge-success"
        }).ToList();

        // Grouping is by item id, and the item object comes from the group's first record. Count
        // is how many completed records in the window belong to that item.
        var topCost = completedRecords
            .Where(r => r.InventoryItem != null)
            .GroupBy(r => r.InventoryItemId)
            .Select(g => new { Item = g.First().InventoryItem!, Count = g.Count(), TotalCost = g.Sum(r => r.ActualCost ?? r.EstimatedCost ?? 0) })
            .OrderByDescending(x => x.TotalCost)
            .Take(5)
            .Select((x, i) => new TopCostItemDto
            {
                Id = x.Item.Id,
                Name = x.Item.Name ?? "Unknown",
                Type = x.Item.Type.ToString(),
                MaintenanceCount = x.Count,
                TotalCost = x.TotalCost,
                Icon = GetEquipmentIcon(x.Item.Type.ToString()),
                Color = categoryColors[i % categoryColors.Length]
            }).ToList();

        // The trend covers five calendar months, starting with the current one and going back, and
        // appears in that order.
        var trendItems = new List<ComplianceTrendItemDto>();
        for (int i = 0; i < 5; i++)
        {
            // Subtracting (day - 1) from the date gives midnight on the first of the month; on day
            // 17, for example, 16 days are subtracted. The month end is the day before the next
            // month starts. These bounds ignore DayRange, and each month compares completed
            // records with all records scheduled in it.
            var monthStart = now.AddMonths(-i).Date.AddDays(1 - now.AddMonths(-i).Day);
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);
            var monthRecords = allMaintenanceRecords.Where(r =>
                r.ScheduledDate.HasValue && r.ScheduledDate.Value >= monthStart && r.ScheduledDate.Value <= monthEnd).ToList();
            var completed = monthRecords.Count(r => r.Status == MaintenanceStatus.Completed);
            var total = monthRecords.Count;

            trendItems.Add(new ComplianceTrendItemDto
            {
                Month = monthStart.ToString("MMMM yyyy"),
                Completed = completed,
                Total = total,
                Percentage = total > 0 ? (int)((decimal)completed / total * 100) : 100
            });
        }

        return new MaintenanceDashboardReportDto
        {
            TotalCost = totalCost,
            ScheduleCompliance = scheduleCompliance,
            OverdueCount = overdueList.Count,
            UpcomingCount = upcomingList.Count,
            TotalParts = parts.Count,
            LowStockParts = lowStockParts,
            PartsValue = partsValue,
            PartsUsedThisMonth = 0,
            CostByCategory = costByCategoryDtos,
            CostByEquipment = equipmentCosts,
            OverdueItems = overdueItems,
            UpcomingItems = upcomingItems,
            MaintenanceHistory = historyItems,
            TopCostItems = topCost,
            ComplianceTrend = trendItems
        };
    }

    /// <summary>
    /// The category is lowercased, then matched in singular or plural form. Null or any unmatched
    /// text falls back to the cogs icon.
    /// </summary>
    private static string GetEquipmentIcon(string? category)
    {
        return category?.ToLower() switch
        {
            "locomotive" or "locomotives" => "fas fa-train",
            "freight car" or "freight cars" or "freight" => "fas fa-box",
            "passenger car" or "passenger cars" or "passenger" => "fas fa-subway",
            "structure" or "structures" => "fas fa-building",
            _ => "fas fa-cogs"
        };
    }

    /// <summary>
    /// Anything due within seven days, past dates included, is High; within fourteen days is
    /// Medium; later or undated is Low. For example, 10 days away gives Medium. GetPriorityClass
    /// uses the same thresholds, so the two must change together.
    /// </summary>
    private static string GetPriority(DateTime? scheduledDate, DateTime now)
    {
        if (!scheduledDate.HasValue) return "Low";
        var diff = (scheduledDate.Value - now).TotalDays;
        if (diff <= 7) return "High";
        if (diff <= 14) return "Medium";
        return "Low";
    }

    /// <summary>
    /// This mirrors GetPriority's thresholds: danger for High, warning for Medium, and info for Low
    /// or no date.
    /// </summary>
    private static string GetPriorityClass(DateTime? scheduledDate, DateTime now)
    {
        if (!scheduledDate.HasValue) return "badge-info";
        var diff = (scheduledDate.Value - now).TotalDays;
        if (diff <= 7) return "badge-danger";
        if (diff <= 14) return "badge-warning";
        return "badge-info";
    }
}
