namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// One commodity's carload demand for a game day, with the factors that produced it.
/// </summary>
public sealed record DemandCalculationResult
{
    public string CommodityCode { get; init; } = string.Empty;
    public string CommodityName { get; init; } = string.Empty;
    public decimal BaseDailyCarloads { get; init; }
    public decimal SeasonalMultiplier { get; init; }
    public decimal EventMultiplier { get; init; }
    public decimal VarianceFactor { get; init; }
    public int FinalDailyCarloads { get; init; }
    public string DefaultCarType { get; init; } = string.Empty;
    public decimal WeightPerCarTons { get; init; }
}

/// <summary>
/// A game day's demand across all commodities that have any.
/// </summary>
public sealed record DailyTrafficSummary
{
    public DateTime GameDate { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public int ReferenceYear { get; init; }
    public List<DemandCalculationResult> CommodityDemands { get; init; } = [];

    public int TotalCarloads => CommodityDemands.Sum(d => d.FinalDailyCarloads);
    public decimal TotalTonnage => CommodityDemands.Sum(d => d.FinalDailyCarloads * d.WeightPerCarTons);
}
