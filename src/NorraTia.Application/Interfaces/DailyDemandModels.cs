using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Carload demand generated for a single day, broken down by commodity and segmented
/// from rail release consists.
/// </summary>
public sealed record DailyDemandResult
{
    /// <summary>Number of commodities that generated demand today.</summary>
    public int CommoditiesWithDemand { get; init; }

    /// <summary>Total number of daily loads created (split into standard trainload consists).</summary>
    public int LoadsGenerated { get; init; }

    /// <summary>Total carloads across all commodities.</summary>
    public int TotalCarloads { get; init; }

    /// <summary>Total tonnage across all commodities.</summary>
    public decimal TotalTonnage { get; init; }

    /// <summary>Traffic multiplier applied (yard_demand_master.TrafficMultiplier).</summary>
    public decimal TrafficMultiplier { get; init; }

    /// <summary>Per-commodity breakdown for audit transparency.</summary>
    public IReadOnlyList<CommodityDemand> CommodityBreakdown { get; init; }
        = Array.Empty<CommodityDemand>();

    /// <summary>Number of commodity rows that failed processing.</summary>
    public int Errors { get; init; }
}

/// <summary>
/// Per-commodity demand calculation detail with seasonal factor applied.
/// </summary>
public sealed record CommodityDemand
{
    /// <summary>Commodity code (e.g. "COAL", "GRAIN").</summary>
    public string CommodityCode { get; init; } = string.Empty;

    /// <summary>Human-readable commodity name.</summary>
    public string CommodityName { get; init; } = string.Empty;

    /// <summary>Base annual carloads from define_commodity_demand.BaseAnnualCarloads.</summary>
    public int BaseAnnualCarloads { get; init; }

    /// <summary>Seasonal adjustment factor for the day-of-year (from yard_seasonal_profile.SeasonalityFactor).
    /// 1.0 = flat, &gt;1 = above average, &lt;1 = below average.</summary>
    public decimal SeasonalFactor { get; init; } = 1.0m;

    /// <summary>Traffic growth multiplier from yard_demand_master.TrafficMultiplier (default 1.0).</summary>
    public decimal TrafficMultiplier { get; init; } = 1.0m;

    /// <summary>Calculated daily carload demand after applying all factors:
    /// BaseDaily × SeasonalFactor × TrafficMultiplier</summary>
    public int DailyCarloads { get; init; }

    /// <summary>Estimated daily tonnage based on CarloadWeightStd × DailyCarloads.</summary>
    public decimal DailyTonnage { get; init; }

    /// <summary>Commodity-specific car weight used in tonnage calculation (from CarloadWeightStd).</summary>
    public decimal WeightPerCarTons { get; init; }

    /// <summary>Number of daily loads created for this commodity.</summary>
    public int LoadsCreated { get; init; }
}

/// <summary>
/// A single segment of a computed route path between two network nodes.
/// </summary>
public sealed record RouteSegment(
    Guid FromNodeId,
    Guid ToNodeId,
    EconomyMode Mode,
    decimal DistanceKm,
    decimal TransitHours,
    bool IsTransferArc);
