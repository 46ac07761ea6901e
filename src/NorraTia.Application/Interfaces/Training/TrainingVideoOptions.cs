namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Options for training video generation.
/// </summary>
public class TrainingVideoOptions
{
    /// <summary>
    /// Avatar ID for HeyGen/D-ID (e.g., "james_casual_front").
    /// </summary>
    public string? AvatarId { get; set; }

    /// <summary>
    /// Voice ID for text-to-speech (e.g., "alloy" for OpenAI).
    /// </summary>
    public string? VoiceId { get; set; }

    /// <summary>
    /// Video template ID for standard visual layouts.
    /// </summary>
    public string? TemplateId { get; set; }

    /// <summary>
    /// Video width in pixels.
    /// </summary>
    public int Width { get; set; } = 1920;

    /// <summary>
    /// Video height in pixels.
    /// </summary>
    public int Height { get; set; } = 1080;

    /// <summary>
    /// Whether to include closed captions.
    /// </summary>
    public bool IncludeCaptions { get; set; } = true;

    /// <summary>
    /// Background color as hex code (e.g., "#1a1a2e").
    /// </summary>
    public string BackgroundColor { get; set; } = "#1a1a2e";

    /// <summary>
    /// Whether to include NorraTia branding intro/outro.
    /// </summary>
    public bool IncludeBranding { get; set; } = true;
}
