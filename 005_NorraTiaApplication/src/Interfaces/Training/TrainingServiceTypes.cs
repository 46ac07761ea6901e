namespace NorraTia.Application.Interfaces.Training;

#region Video Generation Types

/// <summary>
/// Result of a single Veo video segment generation call.
/// </summary>
public class VideoSegmentResult
{
    /// <summary>
    /// Success is false by default; OperationName is the handle passed to CheckOperationStatusAsync
    /// for polling.
    /// </summary>
    public bool Success { get; set; }
    public string? OperationName { get; set; }
    public string? VideoUrl { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Elapsed time is in milliseconds.
    /// </summary>
    public int GenerationTimeMs { get; set; }
}

/// <summary>
/// Result of generating a complete module training video.
/// </summary>
public class VideoGenerationResult
{
    /// <summary>
    /// Success, Error and GenerationTimeMs follow the same pattern as VideoSegmentResult, with time
    /// in milliseconds.
    /// </summary>
    public bool Success { get; set; }
    public Guid ModuleId { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public bool IsMandatory { get; set; }
    public int SegmentCount { get; set; }
    /// <summary>
    /// Duration is in whole seconds.
    /// </summary>
    public int TotalDurationSeconds { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? Error { get; set; }
    public int GenerationTimeMs { get; set; }
}

/// <summary>
/// Safe DTO mapping for API responses, excluding internal entity refs.
/// </summary>
public class VideoSegmentDto
{
    /// <summary>
    /// Order gives the playback position of the segment within the module video.
    /// </summary>
    public int Order { get; set; }
    public ScriptSceneType SceneType { get; set; }
    public string Prompt { get; set; } = string.Empty;
    public string VideoUrl { get; set; } = string.Empty;
    /// <summary>
    /// DurationSeconds is a double here, while the result types use int seconds.
    /// </summary>
    public double DurationSeconds { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Options for Veo video generation.
/// </summary>
public class VideoGenerationOptions
{
    /// <summary>Target video resolution (default 1080p).</summary>
    public string Resolution { get; set; } = "1080p";

    /// <summary>Video aspect ratio (default 16:9).</summary>
    public string AspectRatio { get; set; } = "16:9";

    /// <summary>Maximum duration in seconds per segment.</summary>
    public int MaxDurationSeconds { get; set; } = 30;

    /// <summary>Enable synchronized audio with video.</summary>
    public bool IncludeAudio { get; set; } = true;

    /// <summary>Caching configuration.</summary>
    public bool EnableCaching { get; set; } = true;
}

/// <summary>
/// Operation state lifecycle for Veo video generation.
/// </summary>
public enum VideoOperationStatus
{
    /// <summary>
    /// Values are explicit, so stored integers keep their meaning if members are reordered.
    /// </summary>
    Pending = 0,
    Processing = 1,
    Completed = 2,
    Failed = 3
}

/// <summary>
/// Dashboard-level status for a module's video assets.
/// </summary>
public class ModuleVideoStatus
{
    public Guid ModuleId { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public Guid CertificationId { get; set; }
    public string CertificationName { get; set; } = string.Empty;
    public bool HasScript { get; set; }
    public bool HasIllustrations { get; set; }
    public bool HasVideo { get; set; }
    public int VideoSegmentCount { get; set; }
    public int TotalVideoDurationSeconds { get; set; }
    public DateTime? VideoGeneratedAt { get; set; }
    /// <summary>
    /// IsComplete is a plain settable flag; nothing here derives it from HasScript,
    /// HasIllustrations or HasVideo.
    /// </summary>
    public bool IsComplete { get; set; }
    public string? Error { get; set; }
}

#endregion

#region Content Generation Types

/// <summary>
/// ModuleName and Error have no initializer and are non-nullable, so they read as null until
/// assigned.
/// </summary>
public class ContentGenerationResult
{
    public bool Success { get; set; }
    public Guid ModuleId { get; set; }
    public string ModuleName { get; set; }
    public bool ContentGenerated { get; set; }
    public bool PhotosGenerated { get; set; }
    /// <summary>
    /// PhotoCount and TotalSlides default to 0 when generation fails before counting.
    /// </summary>
    public int PhotoCount { get; set; }
    public int TotalSlides { get; set; }
    public string Error { get; set; }
    public int GenerationTimeMs { get; set; }
}

/// <summary>
/// Error stays null on success; ModuleName starts as empty rather than null.
/// </summary>
public class IllustrationGenerationResult
{
    public bool Success { get; set; }
    public Guid ModuleId { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public int IllustrationCount { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Status of a module's training content.
/// </summary>
public class ModuleContentStatus
{
    /// <summary>
    /// Order is the position of the module within its certification.
    /// </summary>
    public Guid ModuleId { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public Guid CertificationId { get; set; }
    public string CertificationName { get; set; } = string.Empty;
    public int Order { get; set; }
    public bool IsMandatory { get; set; }
    public bool HasContent { get; set; }
    public bool HasPhotos { get; set; }
    public int PhotoCount { get; set; }
    public int SlideCount { get; set; }
    public DateTime? ContentGeneratedAt { get; set; }
    /// <summary>
    /// This is derived on every read: true when either content or photos are missing, so a module
    /// with content but no photos still needs generation.
    /// </summary>
    public bool NeedsGeneration => !HasContent || !HasPhotos;
}

#endregion

#region Script Generation Types

/// <summary>
/// Kind of scene in a training video script.
/// </summary>
public enum ScriptSceneType
{
    /// <summary>
    /// Scene types carry no explicit values; Introduction is 0 and the default for an unset scene.
    /// </summary>
    Introduction,
    GeneralKnowledge,
    PlatformTraining,
    Demonstration,
    KnowledgeCheck,
    Summary,
    CallToAction
}

/// <summary>
/// Scenes starts as an empty list, so callers can enumerate it without a null check.
/// </summary>
public class TrainingScriptResult
{
    public bool Success { get; set; }
    public Guid ModuleId { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public List<ScriptScene> Scenes { get; set; } = [];
    public int EstimatedDurationSeconds { get; set; }
    public int GenerationTimeMs { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// SceneNumber orders the scenes within a script; ScreenText is what is displayed and SpeakerText
/// is what is narrated.
/// </summary>
public class ScriptScene
{
    public int SceneNumber { get; set; }
    public ScriptSceneType SceneType { get; set; }
    public string? ScreenText { get; set; }
    public string? SpeakerText { get; set; }
    /// <summary>
    /// Scene duration is in whole seconds.
    /// </summary>
    public int EstimatedDurationSeconds { get; set; }
    public string? VisualDescription { get; set; }
}

#endregion

#region Training Video Generation Types

/// <summary>
/// CreatifyJobId stays null until a job has been started and is the id passed to
/// GetVideoStatusAsync.
/// </summary>
public class TrainingVideoResult
{
    public bool Success { get; set; }
    public Guid ModuleId { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public string? VideoUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int DurationSeconds { get; set; }
    public Guid? CreatifyJobId { get; set; }
    public TrainingVideoStatus Status { get; set; }
    public string? Error { get; set; }
    public int GenerationTimeMs { get; set; }
}

/// <summary>
/// A null AvatarId or VoiceId leaves the choice to the implementation.
/// </summary>
public class TrainingVideoOptions
{
    public Guid? AvatarId { get; set; }
    public Guid? VoiceId { get; set; }
    public string VideoStyle { get; set; } = "professional_training";
    public bool IncludeCaptions { get; set; } = true;
    public bool IncludeBackgroundMusic { get; set; } = false;
    public string? WebhookUrl { get; set; }
    /// <summary>
    /// By default the call returns without waiting for the video.
    /// </summary>
    public bool WaitForCompletion { get; set; } = false;
    /// <summary>
    /// The timeout is in seconds: 600 means 10 minutes.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 600;
}

public enum TrainingVideoStatus
{
    /// <summary>
    /// Values are explicit and ordered through the pipeline, with Completed = 4 and Failed = 5 as
    /// the end states.
    /// </summary>
    Pending = 0,
    GeneratingScript = 1,
    GeneratingVideo = 2,
    Processing = 3,
    Completed = 4,
    Failed = 5
}

#endregion
