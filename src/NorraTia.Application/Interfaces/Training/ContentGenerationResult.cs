namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Result of AI content generation for a module.
/// </summary>
public class ContentGenerationResult
{
    /// <summary>
    /// Module that was processed.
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
    /// Whether generation was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if generation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Whether training document was generated.
    /// </summary>
    public bool DocumentGenerated { get; set; }

    /// <summary>
    /// Whether video script was generated.
    /// </summary>
    public bool VideoScriptGenerated { get; set; }

    /// <summary>
    /// Number of image prompts generated.
    /// </summary>
    public int ImagePromptsCount { get; set; }

    /// <summary>
    /// Timestamp of generation.
    /// </summary>
    public DateTime GeneratedAt { get; set; }
}
