namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Result of training video generation.
/// </summary>
public class TrainingVideoResult
{
    /// <summary>
    /// Unique identifier for this generation job.
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// Module this video was generated for.
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// Module code for reference.
    /// </summary>
    public string ModuleCode { get; set; } = string.Empty;

    /// <summary>
    /// Generation status.
    /// </summary>
    public TrainingVideoStatus Status { get; set; }

    /// <summary>
    /// URL to the generated video.
    /// </summary>
    public string? VideoUrl { get; set; }

    /// <summary>
    /// URL to the video thumbnail.
    /// </summary>
    public string? ThumbnailUrl { get; set; }

    /// <summary>
    /// Duration of the video in seconds.
    /// </summary>
    public int? DurationSeconds { get; set; }

    /// <summary>
    /// File size in bytes.
    /// </summary>
    public long? FileSizeBytes { get; set; }

    /// <summary>
    /// When the generation was initiated.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// When the video was completed.
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Error message if generation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Training script used for generation.
    /// </summary>
    public TrainingScriptResult? ScriptResult { get; set; }
}
