/*
 * Captures one region's weather for an episode: temperature, precipitation, wind, severity and a
 * traffic impact multiplier. Create stores its arguments unchanged. It has no wind speed
 * parameter, so WindSpeedMph stays null.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEpisodeRegionalWeather
{
    public int Id { get; private set; }
    public int EpisodeId { get; private set; }
    public virtual SimEpisode Episode { get; private set; } = null!;

    public string Region { get; private set; } = string.Empty;
    public int TemperatureFahrenheit { get; private set; }
    public string Precipitation { get; private set; } = "Clear"; // Clear, Rain, Snow, Thunderstorms, etc.
    public int? WindSpeedMph { get; private set; }
    public string Severity { get; private set; } = "Normal"; // Normal, Adverse, Severe
    /// <summary>
    /// 1.0 is the neutral default. Create still requires an explicit value and does not check its
    /// range.
    /// </summary>
    public decimal TrafficImpactMultiplier { get; private set; } = 1.0m;
    /// <summary>
    /// Optional; Create leaves it null unless a description is passed.
    /// </summary>
    public string? Description { get; private set; }

    private SimEpisodeRegionalWeather() { }

    public static SimEpisodeRegionalWeather Create(
        int episodeId,
        string region,
        int temperatureFahrenheit,
        string precipitation,
        string severity,
        decimal trafficImpactMultiplier,
        string? description = null)
    {
        return new SimEpisodeRegionalWeather
        {
            EpisodeId = episodeId,
            Region = region,
            TemperatureFahrenheit = temperatureFahrenheit,
            Precipitation = precipitation,
            Severity = severity,
            TrafficImpactMultiplier = trafficImpactMultiplier,
            Description = description
        };
    }
}
