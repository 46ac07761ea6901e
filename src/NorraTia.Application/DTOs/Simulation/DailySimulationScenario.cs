namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// A single observed real-world weather sample used by the simulation layer.
/// </summary>
public sealed record LiveWeatherObservation
{
    /// <summary>
    /// The normalized region/corridor code that this observation applies to.
    /// </summary>
    public required string RegionCode { get; init; }

    /// <summary>
    /// Provider station or grid identifier.
    /// </summary>
    public required string StationId { get; init; }

    /// <summary>
    /// Observed temperature in degrees Fahrenheit.
    /// </summary>
    public required int TemperatureFahrenheit { get; init; }

    /// <summary>
    /// Qualitative precipitation label such as Clear, Rain, Heavy Rain, or Snow.
    /// </summary>
    public required string Precipitation { get; init; }

    /// <summary>
    /// Sustained observed wind speed in miles per hour.
    /// </summary>
    public required int WindSpeedMph { get; init; }

    /// <summary>
    /// Normalized severity tier used by the simulation resilience model.
    /// </summary>
    public required string Severity { get; init; }

    /// <summary>
    /// Impact multiplier applied to delay and crew-burden calculations.
    /// </summary>
    public required decimal TrafficImpactMultiplier { get; init; }

    /// <summary>
    /// Human-readable summary of the observed conditions.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// UTC timestamp when the provider said the value was observed or forecast.
    /// </summary>
    public required DateTime ObservedAtUtc { get; init; }
}

/// <summary>
/// Latest current-feed energy data converted into the simulation layer's scenario contract.
/// </summary>
public sealed record LiveEnergyData
{
    /// <summary>
    /// Latest crude oil benchmark used by the simulator.
    /// </summary>
    public required decimal CrudeOilPriceUsd { get; init; }

    /// <summary>
    /// Latest Henry Hub natural gas proxy exposed through the energy feed seam.
    /// </summary>
    public required decimal NaturalGasPriceUsd { get; init; }

    /// <summary>
    /// Latest diesel-rack proxy derived from the shared energy feed seam.
    /// </summary>
    public required decimal DieselPriceUsd { get; init; }

    /// <summary>
    /// Coal proxy normalized to a 0-100 style operating index.
    /// </summary>
    public required decimal CoalProductionIndex { get; init; }

    /// <summary>
    /// Indicates whether the underlying feed was explicitly marked as current.
    /// </summary>
    public required bool IsCurrent { get; init; }

    /// <summary>
    /// Human-readable period identifier such as the provider's date label.
    /// </summary>
    public required string DataPeriod { get; init; }
}

/// <summary>
/// Latest workforce feed data converted into staffing and unemployment inputs.
/// </summary>
public sealed record LiveLaborData
{
    /// <summary>
    /// Latest unemployment rate percentage.
    /// </summary>
    public required decimal UnemploymentRate { get; init; }

    /// <summary>
    /// Latest transportation employment level in thousands of jobs.
    /// </summary>
    public required decimal TransportationEmployment { get; init; }

    /// <summary>
    /// Latest average hourly earnings used to derive labor-cost pressure.
    /// </summary>
    public required decimal AverageHourlyEarnings { get; init; }

    /// <summary>
    /// Indicates whether the underlying labor series was explicitly marked as current.
    /// </summary>
    public required bool IsCurrent { get; init; }

    /// <summary>
    /// Human-readable period identifier such as the provider's date label.
    /// </summary>
    public required string DataPeriod { get; init; }
}

/// <summary>
/// Latest broader economy feed data used to seed scenario macro signals.
/// </summary>
public sealed record LiveEconomicData
{
    /// <summary>
    /// Latest quarterly GDP growth percentage.
    /// </summary>
    public required decimal GdpGrowthRate { get; init; }

    /// <summary>
    /// Latest consumer confidence reading.
    /// </summary>
    public required decimal ConsumerConfidenceIndex { get; init; }

    /// <summary>
    /// Latest federal funds rate percentage.
    /// </summary>
    public required decimal FederalFundsRate { get; init; }

    /// <summary>
    /// Latest inflation rate percentage.
    /// </summary>
    public required decimal InflationRate { get; init; }

    /// <summary>
    /// Latest industrial production index value.
    /// </summary>
    public required decimal IndustrialProductionIndex { get; init; }

    /// <summary>
    /// Indicates whether the underlying economic snapshot was explicitly marked as current.
    /// </summary>
    public required bool IsCurrent { get; init; }
}

/// <summary>
/// Composite live-data snapshot consumed by simulator inputs.
/// When a source is unavailable, the service emits a neutral fallback and marks the snapshot incomplete.
/// </summary>
public sealed record LiveDataFeedSnapshot
{
    /// <summary>
    /// UTC timestamp when the snapshot was assembled.
    /// </summary>
    public required DateTime CapturedAtUtc { get; init; }

    /// <summary>
    /// Normalized observed weather keyed by each simulated region/corridor.
    /// </summary>
    public required IReadOnlyList<LiveWeatherObservation> Weather { get; init; }

    /// <summary>
    /// Latest current energy-market style data for workforce and commodity-cost modeling.
    /// </summary>
    public required LiveEnergyData Energy { get; init; }

    /// <summary>
    /// Latest current-feed labor data used to estimate staffing stress.
    /// </summary>
    public required LiveLaborData Labor { get; init; }

    /// <summary>
    /// Latest economy feed used to stabilize macro assumptions in short-horizon scenarios.
    /// </summary>
    public required LiveEconomicData Economics { get; init; }

    /// <summary>
    /// True when every upstream source returned a healthy normalized payload.
    /// </summary>
    public required bool IsComplete { get; init; }

    /// <summary>
    /// Identifies upstream sources that fell back to neutral values.
    /// </summary>
    public IReadOnlyList<string> FailedSources { get; init; } = Array.Empty<string>();
}
