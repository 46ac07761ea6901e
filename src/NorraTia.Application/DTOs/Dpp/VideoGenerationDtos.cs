/*
 * Holds the input for a talking-avatar video request together with the avatars, voices and
 * templates it can draw on. Of these classes, only the request has defaults.
 */
namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A talking-avatar video to generate with Creatify.
/// </summary>
public class AvatarVideoRequest
{
    public Guid OrganizationId { get; set; }
    public string Script { get; set; } = string.Empty;
    /// <summary>
    /// AvatarId, VoiceId and TemplateId may be null, so a request can be built with none of them
    /// chosen.
    /// </summary>
    public string? AvatarId { get; set; }
    public string? VoiceId { get; set; }
    public string? BackgroundUrl { get; set; }
    public string? BackgroundColor { get; set; }
    /// <summary>
    /// Width is smaller than Height, so the default frame is portrait: 1080/1920 reduces to 9:16.
    /// </summary>
    public int Width { get; set; } = 1080;
    public int Height { get; set; } = 1920;
    public string? TemplateId { get; set; }
    public bool IncludeCaptions { get; set; }
    public string? CaptionStyle { get; set; }
}

/// <summary>
/// An avatar offered by Creatify.
/// </summary>
public class CreatifyAvatar
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Gender { get; set; }
    public string? PreviewUrl { get; set; }
    public string? Category { get; set; }
    public bool IsPremium { get; set; }
}

/// <summary>
/// A voice offered by Creatify.
/// </summary>
public class CreatifyVoice
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Language { get; set; }
    public string? Accent { get; set; }
    public string? Gender { get; set; }
    public string? PreviewUrl { get; set; }
    public bool IsPremium { get; set; }
}

/// <summary>
/// A video template offered by Creatify.
/// </summary>
public class CreatifyTemplate
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Category { get; set; }
    public string? PreviewUrl { get; set; }
    /// <summary>
    /// DefaultWidth and DefaultHeight have no initialiser, so they stay 0 unless set.
    /// </summary>
    public int DefaultWidth { get; set; }
    public int DefaultHeight { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> RequiredFields { get; set; } = new();
}
