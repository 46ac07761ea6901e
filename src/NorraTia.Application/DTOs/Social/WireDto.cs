/*
 * A wire as a reader sees it: author, content and type, an optional linked entity, counters,
 * privacy and pinning, flash promotion, photos, and flags for the reader's own signal and route.
 * WireDetailDto extends this type with recent activity.
 */
namespace NorraTia.Application.DTOs.Social;

/// <summary>
/// A wire (a post on a line) with its author, counters and photos, and whether the reader has signalled or routed it.
/// </summary>
public class WireDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? UserAvatarUrl { get; set; }
    public Guid OrganizationId { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string WireType { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    /// <summary>
    /// EntityType and EntityId are separately nullable, so either can be set without the other.
    /// </summary>
    public Guid? EntityId { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int SignalCount { get; set; }
    public int PlatformTalkCount { get; set; }
    public int RouteCount { get; set; }
    public int ViewCount { get; set; }
    public string PrivacyLevel { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public bool IsFlash { get; set; }
    /// <summary>
    /// FlashPromotedAt is nullable while IsFlash is a plain bool, and nothing here requires a time
    /// when the flag is set.
    /// </summary>
    public DateTime? FlashPromotedAt { get; set; }
    public bool CommentsEnabled { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// PhotoUrls and PhotoIds are separate lists, and nothing here keeps their lengths or order in
    /// step.
    /// </summary>
    public List<string> PhotoUrls { get; set; } = new();
    public List<Guid> PhotoIds { get; set; } = new();
    public bool HasGivenSignal { get; set; }
    public bool HasRouted { get; set; }
}
