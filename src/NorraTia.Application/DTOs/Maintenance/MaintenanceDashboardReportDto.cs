namespace NorraTia.Application.DTOs.Maintenance;

/// <summary>
/// The maintenance dashboard report: cost, compliance and parts KPIs with their breakdowns and lists.
/// </summary>
public class MaintenanceDashboardReportDto
{
    public decimal TotalCost { get; set; }
    public int ScheduleCompliance { get; set; }
    public int OverdueCount { get; set; }
    public int UpcomingCount { get; set; }
    public int TotalParts { get; set; }
    public int LowStockParts { get; set; }
    public decimal PartsValue { get; set; }
    public int PartsUsedThisMonth { get; set; }
    public List<CostBreakdownDto> CostByCategory { get; set; } = new();
    public List<CostBreakdownDto> CostByEquipment { get; set; } = new();
    public List<MaintenanceItemDto> OverdueItems { get; set; } = new();
    public List<MaintenanceItemDto> UpcomingItems { get; set; } = new();
    public List<MaintenanceHistoryItemDto> MaintenanceHistory { get; set; } = new();
    public List<TopCostItemDto> TopCostItems { get; set; } = new();
    public List<ComplianceTrendItemDto> ComplianceTrend { get; set; } = new();
}

/// <summary>
/// One slice of maintenance cost with its share of the total and display styling.
/// </summary>
public class CostBreakdownDto
{
    public string Name { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int Percentage { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string BarColor { get; set; } = string.Empty;
}

/// <summary>
/// An overdue or upcoming maintenance job.
/// </summary>
public class MaintenanceItemDto
{
    public Guid Id { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string MaintenanceType { get; set; } = string.Empty;
    public string DueDate { get; set; } = string.Empty;
    public int DaysOverdue { get; set; }
    public int DaysUntil { get; set; }
    public decimal EstimatedCost { get; set; }
    public string? Priority { get; set; }
    public string? PriorityClass { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// A completed maintenance job in the history list.
/// </summary>
public class MaintenanceHistoryItemDto
{
    public string Date { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public string Status { get; set; } = string.Empty;
    public string StatusClass { get; set; } = string.Empty;
}

/// <summary>
/// An item ranked by its total maintenance cost.
/// </summary>
public class TopCostItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int MaintenanceCount { get; set; }
    public decimal TotalCost { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// Completed against scheduled maintenance for one calendar month.
/// </summary>
public class ComplianceTrendItemDto
{
    public string Month { get; set; } = string.Empty;
    public int Completed { get; set; }
    public int Total { get; set; }
    public int Percentage { get; set; }
}
