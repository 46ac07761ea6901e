using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a wire post (social feed post)
/// </summary>
public class Wire : BaseEntity, ITenantEntity
{
    /// <summary>
    /// FK → Users.Id (the user who posted)
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Navigation to ApplicationUser (Identity)
    /// </summary>
    public virtual NorraTia.Domain.Identity.ApplicationUser User { get; set; } = null!;

    /// <summary>
    /// Navigation to UserProfile
    /// </summary>
    public virtual UserProfile? UserProfile { get; set; }

    /// <summary>
    /// FK → Organizations.Id (tenant boundary)
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Wire content
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Optional title for long-form Wires.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Wire type (Standard or LongForm)
    /// </summary>
    public WireType WireType { get; set; } = WireType.Standard;

    /// <summary>
    /// Entity type this Wire shares (Industry, Layout, Session, etc.)
    /// </summary>
    public string? EntityType { get; set; }

    /// <summary>
    /// Entity ID being shared (Guid for all entities)
    /// </summary>
    public Guid? EntityId { get; set; }

    /// <summary>
    /// Thumbnail URL for entity preview
    /// </summary>
    public string? ThumbnailUrl { get; set; }

    /// <summary>
    /// Whether comments are enabled for this Wire
    /// </summary>
    public bool CommentsEnabled { get; set; } = true;

    /// <summary>
    /// When the Wire was sent
    /// </summary>
    public DateTime SentAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Signal count for this Wire
    /// </summary>
    public int SignalCount { get; set; }

    /// <summary>
    /// Platform Talk count for this Wire
    /// </summary>
    public int PlatformTalkCount { get; set; }

    /// <summary>
    /// Route count for this Wire
    /// </summary>
    public int RouteCount { get; set; }

    /// <summary>
    /// View count for this Wire
    /// </summary>
    public int ViewCount { get; set; }

    /// <summary>
    /// Privacy level of the Wire
    /// </summary>
    public PrivacyLevel PrivacyLevel { get; set; } = PrivacyLevel.Public;

    /// <summary>
    /// Whether the Wire is pinned to profile
    /// </summary>
    public bool IsPinned { get; set; }

    /// <summary>
    /// Whether the Wire is marked as a Flash
    /// </summary>
    public bool IsFlash { get; set; }

    /// <summary>
    /// Whether this Wire is a demo artifact kept visible across seed resets.
    /// </summary>
    public bool IsDemo { get; set; }

    /// <summary>
    /// Whether this is a Sticky Post (persistent global bulletin).
    /// </summary>
    public bool IsSticky { get; set; }

    /// <summary>
    /// When the Flash was promoted to active bulletin (for expiration)
    /// </summary>
    public DateTime? FlashPromotedAt { get; set; }

    /// <summary>
    /// Additional metadata as JSON
    /// </summary>
    public string? Metadata { get; set; }

    // Navigation properties
    public virtual ICollection<Signal> Signals { get; set; } = new List<Signal>();
    /// <summary>
    /// The counters above are separate fields, not counts of these collections, so they must be
    /// updated alongside them.
    /// </summary>
    public virtual ICollection<PlatformTalk> PlatformTalks { get; set; } = new List<PlatformTalk>();
    public virtual ICollection<Route> Routes { get; set; } = new List<Route>();
    public virtual ICollection<Photo> Photos { get; set; } = new List<Photo>();

    /// <summary>
    /// Create gives the Wire its own Id and a new short public id. The content is not checked, so
    /// an empty post is allowed.
    /// </summary>
    public static Wire Create(Guid userId, Guid organizationId, string content, WireType wireType = WireType.Standard)
    {
        return new Wire
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            OrganizationId = organizationId,
            Content = content,
            WireType = wireType,
            PublicId = GeneratePublicId(),
            SentAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    private static string GeneratePublicId()
    {
        // Generate a URL-friendly public ID using base64 encoding
        var guid = Guid.NewGuid();
        // Sixteen GUID bytes give 24 base64 characters. Once '+', '/' and the '==' padding are
        // removed, at least 8 are left, so the [..8] slice never fails.
        var base64 = Convert.ToBase64String(guid.ToByteArray());
        // Lower-casing folds the mixed-case base64, so fewer distinct ids are possible. Nothing
        // here checks that an id is unique.
        return base64.Replace("+", "").Replace("/", "").Replace("=", "")[..8].ToLowerInvariant();
    }
}
