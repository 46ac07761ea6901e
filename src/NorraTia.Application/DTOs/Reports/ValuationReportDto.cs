/*
 * Shapes a collection valuation report: overall purchase and current totals with appreciation, the
 * top appreciating and depreciating items, and ValueSummary breakdowns keyed by type and by scale.
 * Every collection defaults to empty, and no figure is computed inside these classes.
 */
namespace NorraTia.Application.DTOs.Reports;

public class ValuationReportDto
{
    public DateTime GeneratedAt { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalPurchaseValue { get; set; }
    public decimal TotalCurrentValue { get; set; }
    public decimal TotalAppreciation { get; set; }
    public decimal AppreciationPercent { get; set; }
    public List<AppreciatingItemDto> TopAppreciatingItems { get; set; } = new();
    public List<AppreciatingItemDto> TopDepreciatingItems { get; set; } = new();
    public Dictionary<string, ValueSummary> ValueByType { get; set; } = new();
    public Dictionary<string, ValueSummary> ValueByScale { get; set; } = new();
}

public class ValueSummary
{
    public int Count { get; set; }
    public decimal TotalPurchaseValue { get; set; }
    public decimal TotalCurrentValue { get; set; }
    public decimal AverageValue { get; set; }
}
