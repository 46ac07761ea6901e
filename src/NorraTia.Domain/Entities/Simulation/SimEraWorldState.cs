/*
 * Holds the running state of one era's simulated world: the current episode, three indices bounded
 * to 0 to 1, operating metrics and two JSON blobs. Create starts from the property defaults and
 * stamps LastDailyUpdateUtc. AdvanceToEpisode stamps it again, while the metric, index and JSON
 * setters leave it alone.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEraWorldState
{
    public int Id { get; private set; }
    public int EraId { get; private set; }
    public virtual SimEra Era { get; private set; } = null!;

    /// <summary>
    /// Separate from SimEra.CurrentEpisodeNumber; nothing here keeps the two in step.
    /// </summary>
    public int CurrentEpisodeNumber { get; private set; } = 1;
    public decimal LaborRelationsIndex { get; private set; } = 0.7m; // 0.0 - 1.0
    public decimal CustomerSatisfaction { get; private set; } = 0.7m; // 0.0 - 1.0
    public decimal SafetyRating { get; private set; } = 0.8m; // 0.0 - 1.0
    public decimal OperatingRatio { get; private set; } = 0.70m;
    public string? CeoDecisionsJson { get; private set; }
    public string? ActiveProjectsJson { get; private set; }
    public int ActiveTrainCount { get; private set; }
    public int ActiveLoadCount { get; private set; }
    public int CompletedLoadCount { get; private set; }
    public decimal TotalRevenue { get; private set; }
    public DateTime LastDailyUpdateUtc { get; private set; }

    private SimEraWorldState() { }

    public static SimEraWorldState Create(int eraId)
    {
        return new SimEraWorldState
        {
            EraId = eraId,
            LastDailyUpdateUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The episode number is stored as given, with no range check.
    /// </summary>
    public void AdvanceToEpisode(int episodeNumber)
    {
        CurrentEpisodeNumber = episodeNumber;
        LastDailyUpdateUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Each value replaces the earlier one outright, and the operating ratio is not clamped, unlike
    /// the indices.
    /// </summary>
    public void UpdateMetrics(int activeTrainCount, int activeLoadCount, int completedLoadCount, decimal totalRevenue, decimal operatingRatio)
    {
        ActiveTrainCount = activeTrainCount;
        ActiveLoadCount = activeLoadCount;
        CompletedLoadCount = completedLoadCount;
        TotalRevenue = totalRevenue;
        OperatingRatio = operatingRatio;
    }

    public void UpdateWorldIndices(decimal laborRelations, decimal customerSatisfaction, decimal safetyRating)
    {
        // Inputs outside 0 to 1 are pinned to the nearest bound, so 1.2 becomes 1 and -0.3 becomes
        // 0.
        LaborRelationsIndex = Math.Clamp(laborRelations, 0m, 1m);
        CustomerSatisfaction = Math.Clamp(customerSatisfaction, 0m, 1m);
        SafetyRating = Math.Clamp(safetyRating, 0m, 1m);
    }

    /// <summary>
    /// The JSON is kept as raw text; its shape is not checked here.
    /// </summary>
    public void SetCeoDecisions(string json)
    {
        CeoDecisionsJson = json;
    }

    public void SetActiveProjects(string json)
    {
        ActiveProjectsJson = json;
    }
}
