/*
 * Holds one comment on a public railroad page, posted either by a signed-in user or by a guest who
 * gives a name and email, and optionally made as a reply to another comment. The two factory
 * methods build new comments. Approve and MarkAsSpam move a comment through moderation by setting
 * IsApproved and IsSpam against each other, and Delete stamps a deletion time.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PublicPageComment : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    public Guid? UserId { get; set; }
    public virtual ApplicationUser? User { get; set; }

    // Support for threaded comments
    public Guid? ParentCommentId { get; set; }
    /// <summary>
    /// A reply points to its parent through ParentCommentId, and Replies is the inverse list. A
    /// comment whose ParentCommentId is null starts a thread.
    /// </summary>
    public virtual PublicPageComment? ParentComment { get; set; }
    public virtual ICollection<PublicPageComment> Replies { get; set; } = new List<PublicPageComment>();

    // For non-user comments (guest comments)
    public string? AuthorName { get; set; }
    public string? AuthorEmail { get; set; }

    public string Content { get; set; } = string.Empty;
    public bool IsApproved { get; set; }
    public bool IsSpam { get; set; }

    // Metadata
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public int LikeCount { get; set; }

    public DateTime? ApprovedAt { get; set; }
    public Guid? ApprovedByUserId { get; set; }

    public static PublicPageComment CreateUserComment(
        Guid publicRailroadPageId,
        Guid userId,
        string content,
        bool autoApprove = false)
    {
        // ApprovedAt is stamped only when autoApprove is true. ApprovedByUserId stays null here in
        // either case, unlike in Approve.
        return new PublicPageComment
        {
            PublicRailroadPageId = publicRailroadPageId,
            UserId = userId,
            Content = content,
            IsApproved = autoApprove,
            ApprovedAt = autoApprove ? DateTime.UtcNow : null,
            CreatedAt = DateTime.UtcNow
        };
    }

    public static PublicPageComment CreateAnonymousComment(
        Guid publicRailroadPageId,
        string authorName,
        string authorEmail,
        string content,
        string? ipAddress = null)
    {
        // Guest comments start unapproved whatever the caller wants, and UserId stays null. That
        // null UserId is what separates a guest comment from a user comment.
        return new PublicPageComment
        {
            PublicRailroadPageId = publicRailroadPageId,
            AuthorName = authorName,
            AuthorEmail = authorEmail,
            Content = content,
            IpAddress = ipAddress,
            IsApproved = false, // Always require approval for anonymous
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Clearing IsSpam lets a comment that was marked as spam be approved later. After this method
    /// or MarkAsSpam, the two flags are never both true.
    /// </summary>
    public void Approve(Guid approvedByUserId)
    {
        IsApproved = true;
        IsSpam = false;
        ApprovedAt = DateTime.UtcNow;
        ApprovedByUserId = approvedByUserId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsSpam()
    {
        IsSpam = true;
        // Withdraws any approval, but ApprovedAt and ApprovedByUserId keep their earlier values.
        IsApproved = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete()
    {
        // Only timestamps are set here. The object and its Replies stay in place.
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
