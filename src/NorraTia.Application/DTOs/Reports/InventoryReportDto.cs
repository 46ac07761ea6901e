/*
 * Two report shapes: InventoryReportDto covers an organization's inventory over an optional date
 * window, and CollectionSummaryDto covers the whole collection. Both carry value totals,
 * appreciation as an amount and as a percent, and string-keyed count dictionaries for breakdowns;
 * every dictionary and list starts empty. Neither type computes anything, so totals, averages and
 * appreciation are whatever the builder sets.
 */
namespace NorraTia.Application.DTOs.Reports;

/// <summary>
/// An organization's inventory over an optional period: totals, breakdowns and top items.
/// </summary>
public class InventoryReportDto
{
    public DateTime GeneratedAt { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// StartDate and EndDate are each nullable, so either end of the period may be open.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalValue { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    public decimal AverageValue { get; set; }
    /// <summary>
    /// Appreciation is stored apart from TotalValue and TotalPurchasePrice, and nothing here
    /// recomputes it when those totals change.
    /// </summary>
    public decimal AppreciationAmount { get; set; }
    public decimal AppreciationPercent { get; set; }
    /// <summary>
    /// Each breakdown maps a string label to an int count.
    /// </summary>
    public Dictionary<string, int> ItemsByType { get; set; } = new();
    public Dictionary<string, int> ItemsByScale { get; set; } = new();
    public Dictionary<string, int> ItemsByCondition { get; set; } = new();
    public Dictionary<string, int> TopManufacturers { get; set; } = new();
    public Dictionary<string, int> AgeDistribution { get; set; } = new();
    public List<RecentAcquisitionDto> RecentAcquisitions { get; set; } = new();
    public List<ValuableItemDto> MostValuableItems { get; set; } = new();
}

/// <summary>
/// Counts, value and distributions of an organization's whole collection.
/// </summary>
public class CollectionSummaryDto
{
    public int TotalItems { get; set; }
    public int TotalPhotos { get; set; }
    public int TotalMaintenanceLogs { get; set; }
    public int ActiveMarketplaceListings { get; set; }
    public decimal TotalValue { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    public decimal AppreciationAmount { get; set; }
    public decimal AppreciationPercent { get; set; }
    public decimal AverageItemValue { get; set; }
    public Dictionary<string, int> TypeDistribution { get; set; } = new();
    public Dictionary<string, int> ScaleDistribution { get; set; } = new();
    public Dictionary<string, int> EraDistribution { get; set; } = new();
    public Dictionary<string, int> ConditionDistribution { get; set; } = new();
    public List<CollectionGrowthData> CollectionGrowth { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}
