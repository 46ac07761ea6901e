using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Collection valuation summary with aggregated metrics
/// </summary>
public class CollectionValuationSummaryDto
{
    public int TotalItems { get; set; }
    public decimal TotalCurrentValue { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    /// <summary>
    /// Equal to TotalCurrentValue minus TotalPurchasePrice, for example 1200 - 1000 = 200.
    /// </summary>
    public decimal TotalAppreciation { get; set; }
    /// <summary>
    /// Appreciation over purchase price in percent, so 200 on 1000 gives 20; with no purchase price
    /// this is left undefined.
    /// </summary>
    public decimal AppreciationPercent { get; set; }
    public DateTime? LastValuationDate { get; set; }
    public int RecentValuationCount { get; set; }
    /// <summary>
    /// TotalCurrentValue divided by TotalItems, held at zero for an empty collection.
    /// </summary>
    public decimal AverageItemValue { get; set; }
    
    /// <summary>
    /// Breakdown by category (car type)
    /// </summary>
    public Dictionary<string, CategoryValuation> ValueByCategory { get; set; } = new();
    
    /// <summary>
    /// Top appreciating items
    /// </summary>
    public List<ItemValuationSummary> TopAppreciatingItems { get; set; } = new();
}

/// <summary>
/// Valuation summary for a category
/// </summary>
public class CategoryValuation
{
    public int ItemCount { get; set; }
    public decimal TotalValue { get; set; }
    public decimal AverageValue { get; set; }
}

/// <summary>
/// Simple item valuation summary
/// </summary>
public class ItemValuationSummary
{
    public string ReportingMark { get; set; } = string.Empty;
    public Guid RollingStockId { get; set; }
    public string? RoadNumber { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal CurrentValue { get; set; }
    public decimal AppreciationAmount { get; set; }
    /// <summary>
    /// AppreciationAmount over PurchasePrice in percent, for example 50 on 200 gives 25.
    /// </summary>
    public decimal AppreciationPercent { get; set; }
}
