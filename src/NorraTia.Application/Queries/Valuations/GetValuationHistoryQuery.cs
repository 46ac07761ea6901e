/*
 * Defines the request for one rolling stock item's valuation history and the shapes returned for
 * it. The result is a summary with the current value, 30- and 90-day changes and all-time
 * extremes, plus a list of dated data points for charting.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

public class GetValuationHistoryQuery : IQuery<Result<ValuationHistoryDto>>
{
    public Guid RollingStockId { get; set; }
    public int? DaysBack { get; set; }
}

public class ValuationHistoryDto
{
    public Guid RollingStockId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? CatalogNumber { get; set; }

    // Current valuation
    public decimal? CurrentValue { get; set; }

    // Trend metrics
    public decimal? Change30Days { get; set; }
    public decimal? ChangePercent30Days { get; set; }
    public decimal? Change90Days { get; set; }
    public decimal? ChangePercent90Days { get; set; }

    // All-time range
    public decimal? AllTimeHigh { get; set; }
    public DateTime? AllTimeHighDate { get; set; }
    public decimal? AllTimeLow { get; set; }
    public DateTime? AllTimeLowDate { get; set; }

    // Historical data points
    public List<ValuationDataPoint> DataPoints { get; set; } = new();

    // Metadata
    public int TotalValuations { get; set; }
}

/// <summary>
/// ValueDisplay always adds a dollar sign and formats the value with two decimals and group
/// separators. For example, 1234.5 shows as "$1,234.50", with separators taken from the current
/// culture.
/// </summary>
public class ValuationDataPoint
{
    public Guid ValuationId { get; set; }
    public DateTime Date { get; set; }
    public decimal Value { get; set; }
    public string Method { get; set; } = string.Empty;
    public decimal? Confidence { get; set; }
    public bool IsUserAdjusted { get; set; }
    public int ComparablesCount { get; set; }

    // For charting
    public string ValueDisplay => $"${Value:N2}";
    /// <summary>
    /// Shows the abbreviated month and the day without a year, such as "Mar 5". The month name
    /// follows the current culture.
    /// </summary>
    public string DateLabel => Date.ToString("MMM d");
}
