/*
 * Shapes a maintenance report: overall totals, recent log entries, summaries keyed by maintenance
 * type, and a cost trend split into year-and-month buckets. The collections start empty, so
 * consumers get empty collections instead of null when nothing fills them.
 */
namespace NorraTia.Application.DTOs.Reports;

public class MaintenanceReportDto
{
    public DateTime GeneratedAt { get; set; }
    public int TotalMaintenanceCount { get; set; }
    public decimal TotalMaintenanceCost { get; set; }
    public decimal AverageMaintenanceCost { get; set; }
    public int ItemsDueForMaintenance { get; set; }
    public List<MaintenanceLogDto> RecentMaintenance { get; set; } = new();
    public Dictionary<string, MaintenanceTypeSummary> MaintenanceByType { get; set; } = new();
    public List<MonthlyMaintenanceCost> CostTrend { get; set; } = new();
}

public class MaintenanceTypeSummary
{
    public int Count { get; set; }
    public decimal TotalCost { get; set; }
    public decimal AverageCost { get; set; }
}

public class MonthlyMaintenanceCost
{
    public int Year { get; set; }
    /// <summary>
    /// Month is a separate plain int, and nothing here checks its range.
    /// </summary>
    public int Month { get; set; }
    public decimal TotalCost { get; set; }
    public int Count { get; set; }
}
