using NorraTia.Domain.Models.ScenarioEngine;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Holds the play state for an in-progress training scenario.
/// </summary>
public class ScenarioPlayState
{
    /// <summary>The scenario being played.</summary>
    public ScenarioTemplate? Scenario { get; set; }

    /// <summary>ID of the currently active scene.</summary>
    public string CurrentSceneId { get; set; } = string.Empty;

    /// <summary>Player's world-state variable bag.</summary>
    public Dictionary<string, object?> WorldState { get; set; } = new();

    /// <summary>Ordered list of choice IDs the player has made.</summary>
    public List<string> ChoiceHistory { get; set; } = new();

    /// <summary>Ordered list of scene IDs visited.</summary>
    public List<string> SceneHistory { get; set; } = new();

    /// <summary>Latest consequence text shown for the active scene.</summary>
    public string? LastConsequence { get; set; }

    /// <summary>When true, the player has reached a terminal scene.</summary>
    public bool IsComplete { get; set; }

    /// <summary>Resolved ending once play completes.</summary>
    public ScenarioEnding? ResolvedEnding { get; set; }

    /// <summary>UTC timestamp when play began.</summary>
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Final outcome payload of a completed scenario play.
/// </summary>
public class ScenarioPlayResult
{
    /// <summary>Composite score.</summary>
    public int TotalScore { get; set; }

    /// <summary>Score tier (e.g. "OUTSTANDING").</summary>
    public string ScoreTier { get; set; } = string.Empty;

    /// <summary>Per-variable contribution to the composite score.</summary>
    public List<ScoreBreakdownItem> Breakdown { get; set; } = new();

    /// <summary>The resolved ending matching the player's terminal state.</summary>
    public ScenarioEnding? Ending { get; set; }

    /// <summary>The debrief matching the resolved ending.</summary>
    public ScenarioDebrief? Debrief { get; set; }

    /// <summary>Total time played in seconds.</summary>
    public int ElapsedSeconds { get; set; }
}

/// <summary>
/// Per-variable contribution to the composite score.
/// </summary>
public class ScoreBreakdownItem
{
    /// <summary>
    /// Display label for this line of the score breakdown.
    /// </summary>
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Name of the world-state variable this item was computed from.
    /// </summary>
    public string Variable { get; set; } = string.Empty;
    /// <summary>
    /// Numeric value read from the variable when play ended.
    /// </summary>
    public double VariableValue { get; set; }
    /// <summary>
    /// Multiplier applied to VariableValue.
    /// </summary>
    public double Weight { get; set; }
    /// <summary>
    /// Share of TotalScore from this item; for example a value of 8 with weight 2.5 gives 20.
    /// </summary>
    public double Contribution { get; set; }
}
