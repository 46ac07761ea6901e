/*
 * Shapes valuation data for display: a full history record, a reduced data point for charts, and a
 * trend summary that holds a list of those points. Method and Source are plain strings in all
 * three shapes, not enums, and they default to empty.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Valuation history record for display
/// </summary>
public class ValuationHistoryDto
{
    public Guid Id { get; set; }
    public Guid RollingStockId { get; set; }
    public DateTime ValuationDate { get; set; }
    public decimal EstimatedValue { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// ConfidenceScore and the market fields below are nullable, so a record can lack any of them.
    /// </summary>
    public decimal? ConfidenceScore { get; set; }
    public decimal? MarketLowPrice { get; set; }
    public decimal? MarketHighPrice { get; set; }
    public decimal? MarketAveragePrice { get; set; }
    public int? ComparableSalesCount { get; set; }
    public string? Notes { get; set; }
    public string? SourceUrl { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Simple data point for trend charts
/// </summary>
public class ValuationDataPoint
{
    public DateTime Date { get; set; }
    public decimal Value { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Valuation trend analysis
/// </summary>
public class ValuationTrendDto
{
    public Guid RollingStockId { get; set; }
    /// <summary>
    /// This defaults to "stable", so a trend that is never set reads as stable rather than empty.
    /// </summary>
    public string TrendDirection { get; set; } = "stable"; // up, down, stable
    public decimal PercentageChange { get; set; }
    public decimal CurrentValue { get; set; }
    public decimal HighestValue { get; set; }
    public decimal LowestValue { get; set; }
    public decimal AverageValue { get; set; }
    public int ValuationCount { get; set; }
    public List<ValuationDataPoint> DataPoints { get; set; } = new();
}
