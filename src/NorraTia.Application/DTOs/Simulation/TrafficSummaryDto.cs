using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Aggregated traffic summary showing regional commodity demand (producers vs consumers).
/// </summary>
public class TrafficSummaryDto
{
    public string Region { get; set; } = string.Empty;
    public CommodityType CommodityType { get; set; }
    public decimal TotalProducedTonsPerDay { get; set; }
    public decimal TotalConsumedTonsPerDay { get; set; }
    /// <summary>
    /// Car counts are stored on their own, not derived from tons, so they need not track the ton
    /// totals.
    /// </summary>
    public int TotalProducedCarsPerDay { get; set; }
    public int TotalConsumedCarsPerDay { get; set; }
    /// <summary>
    /// Computed on each read from the two stored totals, e.g. 1200 produced minus 1500 consumed
    /// gives -300.
    /// </summary>
    public decimal NetTonsPerDay => TotalProducedTonsPerDay - TotalConsumedTonsPerDay; // Positive = surplus, Negative = deficit
    public int ProducerCount { get; set; }
    public int ConsumerCount { get; set; }
    public bool HasHazmat { get; set; }
}
