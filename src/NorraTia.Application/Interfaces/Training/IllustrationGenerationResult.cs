namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Result of illustration generation for a module.
/// </summary>
public class IllustrationGenerationResult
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
    /// Whether the generation process succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if generation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Number of image references found in the document.
    /// </summary>
    public int ImagesFound { get; set; }

    /// <summary>
    /// Number of images successfully generated.
    /// </summary>
    public int ImagesGenerated { get; set; }

    /// <summary>
    /// Number of images that failed to generate.
    /// </summary>
    public int ImagesFailed { get; set; }

    /// <summary>
    /// URLs of generated images.
    /// </summary>
    public List<string> GeneratedUrls { get; set; } = [];

    /// <summary>
    /// Duration of the generation process.
    /// </summary>
    public TimeSpan Duration { get; set; }
}
