namespace NorraTia.Application.Interfaces;

/// <summary>
/// One train in the division's operating lineup (symbol, priority, scheduled
/// departure, assigned power/crew).
/// </summary>
public record LineupTrainInfo
{
    /// <summary>Train symbol, e.g. "SC-1", "OPP-3".</summary>
    public string Symbol { get; init; } = string.Empty;

    /// <summary>Operating priority (1 = highest).</summary>
    public int Priority { get; init; } = 5;

    /// <summary>When the train is scheduled out of its origin; null if unscheduled.</summary>
    public DateTime? ScheduledDeparture { get; init; }

    /// <summary>Whether crews are already assigned to this train.</summary>
    public bool CrewAssigned { get; init; }

    /// <summary>Whether power (locomotives) is already assigned to this train.</summary>
    public bool PowerAssigned { get; init; }

    /// <summary>Where the train stands in its lifecycle.</summary>
    public LineupTrainStatus Status { get; init; }
}
