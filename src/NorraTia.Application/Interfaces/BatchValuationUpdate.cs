/*
 * Carries one rolling-stock valuation as plain mutable data for batch processing. Optional market
 * figures sit in a separate nested object, which may be null.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents an update for batch processing
/// </summary>
public class BatchValuationUpdate
{
    public Guid RollingStockId { get; set; }
    public decimal EstimatedValue { get; set; }
    public ValuationMethod Method { get; set; }
    public ValuationSource Source { get; set; }
    /// <summary>
    /// This is nullable, so an update may carry no date of its own.
    /// </summary>
    public DateTime? ValuationDate { get; set; }
    public decimal? ConfidenceScore { get; set; }
    public MarketDataUpdate? MarketData { get; set; }
}

/// <summary>
/// Market data update information
/// </summary>
public class MarketDataUpdate
{
    public decimal? LowPrice { get; set; }
    public decimal? HighPrice { get; set; }
    public decimal? AveragePrice { get; set; }
    public int? ComparableSalesCount { get; set; }
}
