/*
 * Holds an organization's valuation history as plain mutable data: summary figures beside a list
 * of records and a list of market comparables. The figures are plain properties, not computed from
 * Records, so whoever fills the object must keep them consistent.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Organization valuation history with aggregated metrics
/// </summary>
public class OrganizationValuationHistoryDto
{
    public int TotalValuations { get; set; }
    public decimal AverageValue { get; set; }
    public decimal HighestValue { get; set; }
    public decimal TotalValue { get; set; }
    
    public List<ValuationHistoryRecordDto> Records { get; set; } = new();
    public List<MarketComparableDto> MarketComparables { get; set; } = new();
}

/// <summary>
/// Valuation history record with extended information
/// </summary>
public class ValuationHistoryRecordDto
{
    public Guid Id { get; set; }
    public Guid RollingStockId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public decimal EstimatedValue { get; set; }
    /// <summary>
    /// Unlike EstimatedValue, this is nullable, so a record can exist with no earlier value to
    /// compare against.
    /// </summary>
    public decimal? PreviousValue { get; set; }
    public decimal ConfidenceScore { get; set; }
    public string ValuationType { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public DateTime ValuationDate { get; set; }
    /// <summary>
    /// Notes is the only nullable text field here; the other strings default to empty rather than
    /// null.
    /// </summary>
    public string? Notes { get; set; }
}

/// <summary>
/// A market comparable in an organization's valuation history.
/// </summary>
public class MarketComparableDto
{
    public string Source { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public DateTime Date { get; set; }
}
