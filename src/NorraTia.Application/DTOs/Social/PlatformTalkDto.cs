namespace NorraTia.Application.DTOs.Social;

/// <summary>
/// A comment on a wire, with its author and moderation flags; Replies holds one level of answers.
/// </summary>
public class PlatformTalkDto
{
    public Guid Id { get; set; }
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? UserAvatarUrl { get; set; }
    public string Content { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public int SignalCount { get; set; }
    public bool IsModerated { get; set; }
    public bool IsApproved { get; set; }
    public bool IsSpam { get; set; }
    public DateTime PostedAt { get; set; }
    public DateTime? EditedAt { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public List<PlatformTalkDto> Replies { get; set; } = new();
}

/// <summary>
/// A wire passed on by a user, optionally to another line, with a comment.
/// </summary>
public class RouteDto
{
    public Guid Id { get; set; }
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? UserAvatarUrl { get; set; }
    public Guid? RouteToLineId { get; set; }
    public string? RouteToLineName { get; set; }
    public string? Comment { get; set; }
    public DateTime RoutedAt { get; set; }
    public string PublicId { get; set; } = string.Empty;
}
