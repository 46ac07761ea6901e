namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Result of training script generation.
/// </summary>
public class TrainingScriptResult
{
    /// <summary>
    /// Module this script was generated for.
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// Module code for reference.
    /// </summary>
    public string ModuleCode { get; set; } = string.Empty;

    /// <summary>
    /// Module title.
    /// </summary>
    public string ModuleTitle { get; set; } = string.Empty;

    /// <summary>
    /// Estimated duration in seconds.
    /// </summary>
    public int EstimatedDurationSeconds { get; set; }

    /// <summary>
    /// The generated script text with scene markers.
    /// </summary>
    public string Script { get; set; } = string.Empty;

    /// <summary>
    /// Individual scenes within the script.
    /// </summary>
    public List<ScriptScene> Scenes { get; set; } = [];

    /// <summary>
    /// Visual cues and B-roll suggestions.
    /// </summary>
    public List<string> VisualCues { get; set; } = [];

    /// <summary>
    /// Knowledge check questions embedded in the script.
    /// </summary>
    public List<ScriptKnowledgeCheck> KnowledgeChecks { get; set; } = [];

    /// <summary>
    /// Whether generation was successful.
    /// </summary>
    public bool IsSuccessful { get; set; }

    /// <summary>
    /// Error message if generation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
