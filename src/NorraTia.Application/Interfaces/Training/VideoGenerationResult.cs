namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Result of video generation for a training module.
/// </summary>
public class VideoGenerationResult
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
    /// Module title for reference.
    /// </summary>
    public string ModuleTitle { get; set; } = string.Empty;

    /// <summary>
    /// Whether generation succeeded overall.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if generation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Individual segment results.
    /// </summary>
    public List<VideoSegmentResult> Segments { get; set; } = [];

    /// <summary>
    /// Total duration of generated video in seconds.
    /// </summary>
    public int TotalDurationSeconds { get; set; }

    /// <summary>
    /// Final video URL (if concatenated).
    /// </summary>
    public string? FinalVideoUrl { get; set; }

    /// <summary>
    /// Timestamp of generation.
    /// </summary>
    public DateTime GeneratedAt { get; set; }
}

/// <summary>
/// Result of a single video segment generation.
/// </summary>
public class VideoSegmentResult
{
    /// <summary>
    /// Segment index (0-based).
    /// </summary>
    public int SegmentIndex { get; set; }

    /// <summary>
    /// The prompt used for this segment.
    /// </summary>
    public string Prompt { get; set; } = string.Empty;

    /// <summary>
    /// Generated video URI (from GCS or OpenAI).
    /// </summary>
    public string? VideoUri { get; set; }

    /// <summary>
    /// Operation name for polling status.
    /// </summary>
    public string? OperationName { get; set; }

    /// <summary>
    /// Status of this segment.
    /// </summary>
    public VideoOperationStatus Status { get; set; }

    /// <summary>
    /// Duration in seconds.
    /// </summary>
    public int DurationSeconds { get; set; }

    /// <summary>
    /// Error message for this segment (if failed).
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Module video generation statistics.
/// </summary>
public class ModuleVideoStatus
{
    /// <summary>
    /// Module identifier.
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// Module code.
    /// </summary>
    public string ModuleCode { get; set; } = string.Empty;

    /// <summary>
    /// Module title.
    /// </summary>
    public string ModuleTitle { get; set; } = string.Empty;

    /// <summary>
    /// Whether module has video script.
    /// </summary>
    public bool HasVideoScript { get; set; }

    /// <summary>
    /// Whether video has been generated.
    /// </summary>
    public bool HasGeneratedVideo { get; set; }

    /// <summary>
    /// URL to the generated video.
    /// </summary>
    public string? VideoUrl { get; set; }

    /// <summary>
    /// Number of segments generated.
    /// </summary>
    public int SegmentCount { get; set; }

    /// <summary>
    /// When the video was generated.
    /// </summary>
    public DateTime? VideoGeneratedAt { get; set; }
}
