namespace NorraTia.Application.Interfaces.Training;

#region Video Generation Types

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

    /// <summary>What the video should not show.</summary>
    public string? NegativePrompt { get; set; }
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

#endregion

#region Content Generation Types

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

/// <summary>
/// A knowledge check placed in a training script, in order.
/// </summary>
public class ScriptKnowledgeCheck
{
    public int SequenceOrder { get; set; }
    public string Question { get; set; } = string.Empty;
}

/// <summary>
/// A presenter avatar offered for training videos.
/// </summary>
public class TrainingAvatar
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Gender { get; set; }
    public string? PreviewUrl { get; set; }
    public string? Category { get; set; }
    public bool IsRecommended { get; set; }
}

/// <summary>
/// A narrator voice offered for training videos.
/// </summary>
public class TrainingVoice
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Language { get; set; }
    public string? Accent { get; set; }
    public string? Gender { get; set; }
    public string? PreviewUrl { get; set; }
    public bool IsRecommended { get; set; }
}
