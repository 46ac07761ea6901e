using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a social interaction or comment on a marketing wire post.
/// Supports tenant isolation and thread replies.
/// </summary>
public class PlatformTalk : BaseEntity, ITenantEntity
{
    /// <inheritdoc />
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The ID of the wire post this talk is attached to.
    /// </summary>
    public Guid WireId { get; set; }

    /// <summary>
    /// Navigation property to the wire post.
    /// </summary>
    public virtual Wire? Wire { get; set; }

    /// <summary>
    /// The author of the talk.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Navigation property to the author.
    /// </summary>
    public virtual ApplicationUser? User { get; set; }

    /// <summary>
    /// The text content of the talk.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// The parent talk if this is a reply. Null for top-level talks.
    /// </summary>
    public Guid? ParentId { get; set; }

    /// <summary>
    /// Navigation property to the parent talk.
    /// </summary>
    public virtual PlatformTalk? Parent { get; set; }

    /// <summary>
    /// Navigation property to child replies.
    /// </summary>
    public virtual ICollection<PlatformTalk> Replies { get; set; } = [];

    /// <summary>
    /// Whether the talk is currently approved and visible on the marketing site.
    /// </summary>
    public bool IsApproved { get; set; } = true;

    /// <summary>
    /// Count of thumbs-up signals/reactions.
    /// </summary>
    public int SignalCount { get; set; }

    /// <summary>
    /// Whether the talk has been flagged as moderated.
    /// </summary>
    public bool IsModerated { get; set; }

    /// <summary>
    /// Whether the talk has been flagged as spam.
    /// </summary>
    public bool IsSpam { get; set; }

    /// <summary>
    /// The original posting timestamp.
    /// </summary>
    public DateTime PostedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp of the last edit.
    /// </summary>
    public DateTime? EditedAt { get; set; }

    /// <summary>
    /// Factory method to create a new platform wire talk.
    /// </summary>
    public static PlatformTalk Create(Guid wireId, Guid userId, Guid organizationId, string content, Guid? parentId = null)
    {
        // Talks start approved with no moderation step. ParentId is not checked against the wire
        // or organization, so a reply can point to a talk elsewhere.
        return new PlatformTalk
        {
            Id = Guid.NewGuid(),
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId,
            Content = content,
            ParentId = parentId,
            PostedAt = DateTime.UtcNow,
            PublicId = Guid.NewGuid().ToString("N").Substring(0, 8),
            CreatedAt = DateTime.UtcNow,
            IsApproved = true,
            IsModerated = false,
            IsSpam = false
        };
    }
}
