using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// 12-month seasonal-adjusted traffic forecast for the yard.
/// </summary>
public class TrafficForecastDto
{
    /// <summary>
    /// Marks where the twelve monthly entries begin; the entries carry only a month number, not a
    /// year.
    /// </summary>
    public DateTime ForecastStartDate { get; set; }
    public List<CommodityForecast> Commodities { get; set; } = new();
}

/// <summary>
/// Forecast breakdown for a single commodity across 12 months.
/// </summary>
public class CommodityForecast
{
    public CommodityType CommodityType { get; set; }
    public string CommodityName { get; set; } = string.Empty;
    public List<MonthlyForecastEntry> Months { get; set; } = new();
}

/// <summary>
/// Monthly forecast entry with seasonality and event multipliers.
/// </summary>
public class MonthlyForecastEntry
{
    /// <summary>
    /// Calendar month number, not an offset from ForecastStartDate.
    /// </summary>
    public int Month { get; set; } // 1-12
    public string MonthName { get; set; } = string.Empty;
    public decimal SeasonalMultiplier { get; set; } // 0.5x - 2.0x
    public decimal EventMultiplier { get; set; } // 1.0x base + event impacts
    /// <summary>
    /// Stored as set by the producer rather than recomputed here, so it can disagree with the two
    /// multipliers.
    /// </summary>
    public decimal EffectiveRate { get; set; } // Combined multiplier
}
