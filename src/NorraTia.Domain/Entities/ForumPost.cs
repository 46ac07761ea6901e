/*
 * Represents a post inside a thread that belongs to an organization and has an author. Create and
 * Edit both reject blank text and trim what they keep, so Content is never empty and never has
 * whitespace at either end. ModerateDelete flags the post as removed and records when and why, and
 * it acts only on the first call.
 */
namespace NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

using NorraTia.SharedKernel;

/// <summary>
/// Organization-scoped reply to a thread. Supports moderation.
/// </summary>
public class ForumPost : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;
    public Guid ForumThreadId { get; private set; }
    public virtual ForumThread ForumThread { get; private set; } = null!;
    public Guid AuthorUserId { get; private set; }
    public virtual ApplicationUser AuthorUser { get; private set; } = null!;
    public string Content { get; private set; } = string.Empty;
    public bool IsEdited { get; private set; }
    public DateTime? EditedAt { get; private set; }
    public bool IsDeletedByModerator { get; private set; }
    public DateTime? DeletedByModeratorAt { get; private set; }
    public string? ModeratorReason { get; private set; }

    /// <summary>
    /// Private, so code outside the class has to go through Create, which enforces the content
    /// rule.
    /// </summary>
    private ForumPost() { }

    public static ForumPost Create(Guid organizationId, Guid threadId, Guid authorUserId, string content)
    {
        // Whitespace-only text such as "   " is rejected here instead of being trimmed down to an
        // empty string.
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Post content required", nameof(content));

        return new ForumPost
        {
            OrganizationId = organizationId,
            ForumThreadId = threadId,
            AuthorUserId = authorUserId,
            Content = content.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Edit(string newContent)
    {
        // Uses the same rule as Create, so an edit can never blank out a post.
        if (string.IsNullOrWhiteSpace(newContent))
            throw new ArgumentException("Post content required", nameof(newContent));

        Content = newContent.Trim();
        IsEdited = true;
        EditedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ModerateDelete(string reason)
    {
        // Repeat calls return early, so the first deletion's timestamp and reason are kept. A
        // second call with a different reason changes nothing.
        if (IsDeletedByModerator)
            return;
        IsDeletedByModerator = true;
        DeletedByModeratorAt = DateTime.UtcNow;
        // A null reason is stored as null, and "  spam " is stored as "spam".
        ModeratorReason = reason?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
