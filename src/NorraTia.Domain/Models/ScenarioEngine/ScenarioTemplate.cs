using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.ScenarioEngine;

/// <summary>
/// Root model for a scenario definition.
/// </summary>
public class ScenarioTemplate
{
    /// <summary>
    /// Metadata about the scenario - title, role description, tier, era.
    /// </summary>
    [JsonPropertyName("metadata")]
    public ScenarioMetadata Metadata { get; set; } = new();

    /// <summary>
    /// Initial world state seed.
    /// </summary>
    [JsonPropertyName("worldState")]
    public Dictionary<string, object?> WorldState { get; set; } = new();

    /// <summary>
    /// Scenario-specific resources.
    /// </summary>
    [JsonPropertyName("resources")]
    public List<ScenarioResource> Resources { get; set; } = new();

    /// <summary>
    /// Ordered chain of scenes.
    /// </summary>
    [JsonPropertyName("scenes")]
    public List<ScenarioScene> Scenes { get; set; } = new();

    /// <summary>
    /// Terminal conditions that end the scenario with specific outcomes.
    /// </summary>
    [JsonPropertyName("endings")]
    public List<ScenarioEnding> Endings { get; set; } = new();

    /// <summary>
    /// Point-buy scoring configuration with component weights and tier lookup.
    /// </summary>
    [JsonPropertyName("scoring")]
    public ScenarioScoring Scoring { get; set; } = new();

    /// <summary>
    /// Post-mortem content shown after scenario completion.
    /// </summary>
    [JsonPropertyName("debrief")]
    public ScenarioDebrief Debrief { get; set; } = new();
}

/// <summary>
/// Metadata about a scenario - title, role, difficulty, era, and technology stack.
/// </summary>
public class ScenarioMetadata
{
    /// <summary>
    /// Display title.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Optional subtitle.
    /// </summary>
    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; set; }

    /// <summary>
    /// Player role in this scenario.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// Progression tier.
    /// </summary>
    [JsonPropertyName("tier")]
    public int Tier { get; set; }

    /// <summary>
    /// Era code identifying the technology stack.
    /// </summary>
    [JsonPropertyName("era")]
    public string Era { get; set; } = string.Empty;

    /// <summary>
    /// Era period.
    /// </summary>
    [JsonPropertyName("eraCode")]
    public string? EraCode { get; set; }

    /// <summary>
    /// Historical period context.
    /// </summary>
    [JsonPropertyName("historicalDate")]
    public string? HistoricalDate { get; set; }

    /// <summary>
    /// Thematic tag for campaign organization.
    /// </summary>
    [JsonPropertyName("episodeTag")]
    public string? EpisodeTag { get; set; }

    /// <summary>
    /// Parent railroad.
    /// </summary>
    [JsonPropertyName("railroad")]
    public string? Railroad { get; set; }

    /// <summary>
    /// Difficulty rating.
    /// </summary>
    [JsonPropertyName("difficulty")]
    public int Difficulty { get; set; }

    /// <summary>
    /// Estimated completion time in minutes.
    /// </summary>
    [JsonPropertyName("estimatedMinutes")]
    public int EstimatedMinutes { get; set; }

    /// <summary>
    /// Technology stack at this era.
    /// </summary>
    [JsonPropertyName("technology")]
    public ScenarioTechnology? Technology { get; set; }

    /// <summary>
    /// Regulatory framework applicable to this scenario.
    /// </summary>
    [JsonPropertyName("regulations")]
    public ScenarioRegulations? Regulations { get; set; }

    /// <summary>
    /// Total number of scenes in the chain.
    /// </summary>
    [JsonPropertyName("sceneCount")]
    public int SceneCount { get; set; }

    /// <summary>
    /// Primary subsystem being tested.
    /// </summary>
    [JsonPropertyName("puzzleType")]
    public string PuzzleType { get; set; } = string.Empty;
}

/// <summary>
/// Technology stack description for a scenario era.
/// </summary>
public class ScenarioTechnology
{
    /// <summary>
    /// Communication method.
    /// </summary>
    [JsonPropertyName("communication")]
    public string Communication { get; set; } = string.Empty;

    /// <summary>
    /// Signal system.
    /// </summary>
    [JsonPropertyName("signals")]
    public string Signals { get; set; } = string.Empty;

    /// <summary>
    /// Traction type.
    /// </summary>
    [JsonPropertyName("traction")]
    public string Traction { get; set; } = string.Empty;

    /// <summary>
    /// Crew hours-of-service framework.
    /// </summary>
    [JsonPropertyName("crewManagement")]
    public string CrewManagement { get; set; } = string.Empty;

    /// <summary>
    /// Authority document.
    /// </summary>
    [JsonPropertyName("trainOrders")]
    public string TrainOrders { get; set; } = string.Empty;
}

/// <summary>
/// Regulatory framework applicable to a scenario.
/// </summary>
public class ScenarioRegulations
{
    /// <summary>
    /// Maximum hours of service before rest.
    /// </summary>
    [JsonPropertyName("hosMaxHours")]
    public int HosMaxHours { get; set; }

    /// <summary>
    /// Rest hours required after maximum service.
    /// </summary>
    [JsonPropertyName("hosRestRequired")]
    public int HosRestRequired { get; set; }

    /// <summary>
    /// Penalty description for HOS violation.
    /// </summary>
    [JsonPropertyName("hosPenalty")]
    public string HosPenalty { get; set; } = string.Empty;

    /// <summary>
    /// Safety body code.
    /// </summary>
    [JsonPropertyName("safetyBody")]
    public string SafetyBody { get; set; } = string.Empty;
}

/// <summary>
/// A scene condition.
/// </summary>
public class ScenarioCondition
{
    /// <summary>
    /// World state check key.
    /// </summary>
    [JsonPropertyName("check")]
    public string Check { get; set; } = string.Empty;

    /// <summary>
    /// If condition is numeric, this is the minimum bound.
    /// </summary>
    [JsonPropertyName("min")]
    public double? Min { get; set; }

    /// <summary>
    /// If condition is numeric, this is the maximum bound.
    /// </summary>
    [JsonPropertyName("max")]
    public double? Max { get; set; }

    /// <summary>
    /// If condition is equality, this is the expected value.
    /// </summary>
    [JsonPropertyName("equals")]
    public object? Equals { get; set; }
}

/// <summary>
/// A single effect a decision applies to the world state.
/// </summary>
public class ScenarioEffect
{
    /// <summary>
    /// World-state key path to set.
    /// </summary>
    [JsonPropertyName("set")]
    public string Set { get; set; } = string.Empty;

    /// <summary>
    /// Value to apply.
    /// </summary>
    [JsonPropertyName("value")]
    public object? Value { get; set; }
}

/// <summary>
/// Point-buy scoring configuration for a scenario.
/// </summary>
public class ScenarioScoring
{
    /// <summary>
    /// Scoring components.
    /// </summary>
    [JsonPropertyName("components")]
    public List<ScoringComponent> Components { get; set; } = new();

    /// <summary>
    /// Tier lookup - tier name to threshold score.
    /// </summary>
    [JsonPropertyName("tiers")]
    public Dictionary<string, int> Tiers { get; set; } = new();

    /// <summary>
    /// Maximum possible score.
    /// </summary>
    [JsonPropertyName("maxScore")]
    public int MaxScore { get; set; }

    /// <summary>
    /// Par score.
    /// </summary>
    [JsonPropertyName("parScore")]
    public int ParScore { get; set; }
}

/// <summary>
/// Post-mortem content for a completed scenario.
/// </summary>
public class ScenarioDebrief
{
    /// <summary>
    /// Optimal decision path.
    /// </summary>
    [JsonPropertyName("optimalPath")]
    public List<string> OptimalPath { get; set; } = new();

    /// <summary>
    /// Educational notes for the debrief.
    /// </summary>
    [JsonPropertyName("educationalNotes")]
    public List<EducationalNote> EducationalNotes { get; set; } = new();
}
