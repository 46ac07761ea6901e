using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.ScenarioEngine;

public class ScenarioResource
{
}

public class ScenarioScene
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("choices")]
    public List<ScenarioChoice>? Choices { get; set; }
}

public class ScenarioChoice
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Condition on the world state for the choice to be offered; null means always offered.
    /// </summary>
    [JsonPropertyName("requires")]
    public ScenarioCondition? Requires { get; set; }

    [JsonPropertyName("effects")]
    public List<ScenarioEffect>? Effects { get; set; }

    /// <summary>
    /// Text shown after the choice; may hold {{...}} placeholders.
    /// </summary>
    [JsonPropertyName("consequence")]
    public string Consequence { get; set; } = string.Empty;

    /// <summary>
    /// Id of the next scene; an id no scene has ends the scenario.
    /// </summary>
    [JsonPropertyName("nextScene")]
    public string NextScene { get; set; } = string.Empty;
}

public class ScenarioEnding
{
    /// <summary>
    /// World-state variable → expected value, or a {"min"/"max"} range; all must hold.
    /// </summary>
    [JsonPropertyName("conditions")]
    public Dictionary<string, object> Conditions { get; set; } = new();
}

public class ScoringComponent
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("variable")]
    public string Variable { get; set; } = string.Empty;

    [JsonPropertyName("weight")]
    public double Weight { get; set; }
}

public class EducationalNote
{
}
