using NorraTia.Application.DTOs.Dpp;
namespace NorraTia.Application.Interfaces.Dpp;

using NorraTia.Domain.Enums;

/// <summary>
/// Service interface for generating short-form video content from URLs.
/// Extracts text content from a URL, generates a script, creates speech audio,
/// and produces a vertical video suitable for TikTok, Instagram Reels, and YouTube Shorts.
/// </summary>
public interface IDppUrlToVideoService
{
    /// <summary>
    /// Generate a short-form video from a URL.
    /// </summary>
    /// <param name="request">URL-to-video request with source URL and video options.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result containing the generated video URL and metadata.</returns>
    Task<UrlToVideoResult> GenerateVideoFromUrlAsync(UrlToVideoRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Service interface for generating AI-powered short videos (TikTok, Reels, YouTube Shorts).
/// Produces vertical 9:16 video content with AI-generated scripts, voiceover, and visuals.
/// </summary>
public interface IDppAiShortsGeneratorService
{
    /// <summary>
    /// Generate a short-form video from a topic or URL using AI.
    /// </summary>
    /// <param name="request">AI shorts request with topic and generation options.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result containing the generated video URL and metadata.</returns>
    Task<AiShortsResult> GenerateAiShortAsync(AiShortsRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Service interface for creating short-form videos directly from a text prompt, without
/// requiring uploaded source imagery. Each scene is produced by an AI image engine
/// and stitched into a vertical movie.
/// </summary>
public interface IDppShortFormTextToVideoService
{
    /// <summary>
    /// Render a short-form video from a text prompt.
    /// </summary>
    /// <param name="request">Text-to-video request with a prompt and output options.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result containing the generated video URL and metadata.</returns>
    Task<TextToVideoResult> GenerateTextToShortVideoAsync(TextToVideoRequest request, CancellationToken cancellationToken = default);
}

#region Request / Result Models

/// <summary>
/// Request to synthesize speech from text.
/// </summary>
public class TextToSpeechRequest
{
    /// <summary>
    /// Text to be spoken. Required.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Voice identifier (e.g., "en-US-Studio-M", "en-US-Neural2-F", "alloy"). Required.
    /// </summary>
    public string VoiceId { get; set; } = string.Empty;

    /// <summary>
    /// Speaking rate multiplier. Range: 0.25 to 4.0. Default: 1.0 (normal speed).
    /// </summary>
    public double SpeakingRate { get; set; } = 1.0;

    /// <summary>
    /// Pitch offset in semitones. Range: -20.0 to 20.0. Default: 0.0 (normal pitch).
    /// </summary>
    public double Pitch { get; set; } = 0.0;

    /// <summary>
    /// Volume gain in decibels. Range: -96.0 to 16.0. Default: 0.0 (normal volume).
    /// </summary>
    public double VolumeGainDb { get; set; } = 0.0;

    /// <summary>
    /// Language code (e.g., "en-US", "es-ES", "fr-FR"). Required.
    /// </summary>
    public string LanguageCode { get; set; } = "en-US";

    /// <summary>
    /// Audio output format.
    /// </summary>
    public TtsAudioFormat AudioFormat { get; set; }

    /// <summary>
    /// Organization ID for tenant isolation and credit tracking.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The TTS engine to route through. Default: OOP V3.
    /// </summary>
    public DppGenerationProvider Provider { get; set; } = DppGenerationProvider.OopV3;
}

/// <summary>
/// Request to synthesize speech from SSML markup.
/// </summary>
public class SsmlSpeechRequest
{
    /// <summary>
    /// SSML markup text. Required. Example: &lt;speak&gt;Hello &lt;break time="500ms"/&gt; world&lt;/speak&gt;
    /// </summary>
    public string Ssml { get; set; } = string.Empty;

    /// <summary>
    /// Audio output format.
    /// </summary>
    public TtsAudioFormat AudioFormat { get; set; }

    /// <summary>
    /// Organization ID for tenant isolation and credit tracking.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The TTS engine to use. Default: OOP V3.
    /// </summary>
    public DppGenerationProvider Provider { get; set; } = DppGenerationProvider.OopV3;
}

/// <summary>
/// Request to generate a short-form video from a URL.
/// </summary>
public class UrlToVideoRequest
{
    /// <summary>
    /// Source URL to extract content from. Required.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Voice identifier for speech synthesis (e.g., "en-US-Studio-M").
    /// </summary>
    public string VoiceId { get; set; } = string.Empty;

    /// <summary>
    /// Video width in pixels. Default: 1080 (portrait).
    /// </summary>
    public int Width { get; set; } = 1080;

    /// <summary>
    /// Video height in pixels. Default: 1920 (portrait 9:16).
    /// </summary>
    public int Height { get; set; } = 1920;

    /// <summary>
    /// Output video format. Default: "mp4".
    /// </summary>
    public string OutputFormat { get; set; } = "mp4";

    /// <summary>
    /// Duration in seconds. Default: 30. Range: 15-90.
    /// </summary>
    public int DurationSeconds { get; set; } = 30;

    /// <summary>
    /// Whether to auto-generate a script from URL content. Default: true.
    /// If false, provide a custom Script value.
    /// </summary>
    public bool AutoGenerateScript { get; set; } = true;

    /// <summary>
    /// Optional custom script. If provided, AutoGenerateScript is ignored.
    /// </summary>
    public string? Script { get; set; }

    /// <summary>
    /// Organization ID for tenant isolation and credit tracking.
    /// </summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Request to generate a video using AI.
/// </summary>
public class AiShortsRequest
{
    /// <summary>
    /// Topic or prompt for video generation. Required.
    /// </summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>
    /// Content style: Engaging, Professional, Casual, Educational, Humorous. Default: Engaging.
    /// </summary>
    public string Style { get; set; } = "engaging";

    /// <summary>
    /// Voice identifier for TTS narration. Required.
    /// </summary>
    public string VoiceId { get; set; } = string.Empty;

    /// <summary>
    /// Target video duration in seconds. Default: 60. Range: 15-120.
    /// </summary>
    public int DurationSeconds { get; set; } = 60;

    /// <summary>
    /// Video width in pixels. Default: 1080 (portrait 9:16).
    /// </summary>
    public int Width { get; set; } = 1080;

    /// <summary>
    /// Video height in pixels. Default: 1920 (portrait 9:16).
    /// </summary>
    public int Height { get; set; } = 1920;

    /// <summary>
    /// Whether to add background music. Default: true.
    /// </summary>
    public bool AddMusic { get; set; } = true;

    /// <summary>
    /// Background music style: Upbeat, Chill, Dramatic, Inspirational, None.
    /// </summary>
    public string? MusicStyle { get; set; }

    /// <summary>
    /// Optional custom script. If provided, Script generation from Topic/Url is skipped.
    /// </summary>
    public string? Script { get; set; }

    /// <summary>
    /// Organization ID for tenant isolation and credit tracking.
    /// </summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Request to generate a short-form video from a text prompt alone.
/// </summary>
public class TextToVideoRequest
{
    /// <summary>
    /// Natural-language description of the video to generate. Required.
    /// </summary>
    public string Prompt { get; set; } = string.Empty;

    /// <summary>
    /// Optional negative prompt — elements the video should avoid.
    /// </summary>
    public string? NegativePrompt { get; set; }

    /// <summary>
    /// Target clip length in seconds.
    /// </summary>
    public int DurationSeconds { get; set; } = 5;

    /// <summary>
    /// Output width in pixels.
    /// </summary>
    public int Width { get; set; } = 1024;

    /// <summary>
    /// Output height in pixels.
    /// </summary>
    public int Height { get; set; } = 1024;

    /// <summary>
    /// Organization ID for tenant isolation and credit tracking.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Which video generation engine to use. Default: OOP Video Generator.
    /// </summary>
    public DppGenerationProvider Provider { get; set; } = DppGenerationProvider.OopVideoGenerator;
}

#endregion
