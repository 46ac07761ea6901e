namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Result of turning a page URL into a short-form video.
/// </summary>
public class UrlToVideoResult
{
}

/// <summary>
/// Result of generating AI short videos.
/// </summary>
public class AiShortsResult
{
}

/// <summary>
/// Result of creating a short-form video from a text prompt.
/// </summary>
public class TextToVideoResult
{
}
