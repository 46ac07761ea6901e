/*
 * Models a discussion topic in a category. It holds the title, a slug derived from that title,
 * Markdown content, moderation flags and stored counters. Pin, Unpin, Lock, Unlock and Archive
 * change state and UpdatedAt only when the flag actually flips. The reply, view and like counters
 * move only through their Increment, Decrement and Record methods, independent of the Replies and
 * Likes collections, so callers must call these alongside adding or removing items. A locked
 * thread refuses MarkAnswer and UpdateContent.
 */
using System.Text.RegularExpressions;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Forum discussion topic within a category.
/// </summary>
public class ForumThread : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public Guid CategoryId { get; private set; }
    public virtual ForumCategory Category { get; private set; } = null!;

    public Guid AuthorId { get; private set; }
    public virtual ApplicationUser Author { get; private set; } = null!;

    public string Title { get; private set; } = string.Empty;
    /// <summary>
    /// Computed once in Create, and no method here changes Title or Slug afterwards.
    /// </summary>
    public string Slug { get; private set; } = string.Empty;
    public string Content { get; private set; } = string.Empty;
    public string ContentType { get; private set; } = "Markdown";
    public bool IsPinned { get; private set; }
    public bool IsLocked { get; private set; }
    public bool IsAnswered { get; private set; }
    public Guid? AcceptedAnswerId { get; private set; }
    public bool IsArchived { get; private set; }
    /// <summary>
    /// Kept by IncrementReplies and DecrementReplies, not counted from Replies.
    /// </summary>
    public int ReplyCount { get; private set; }
    public int ViewCount { get; private set; }
    public int LikeCount { get; private set; }
    public DateTime? LastReplyAt { get; private set; }
    public Guid? LastReplyBy { get; private set; }
    /// <summary>
    /// Stored exactly as passed, with no trimming or case folding, unlike ForumThreadTag.
    /// </summary>
    public string? Tags { get; private set; }
    public DateTime? LastViewedAt { get; private set; }
    /// <summary>
    /// Start as empty lists so a new thread can take items without a null check.
    /// </summary>
    public virtual ICollection<ForumReply> Replies { get; private set; } = new List<ForumReply>();
    public virtual ICollection<ThreadLike> Likes { get; private set; } = new List<ThreadLike>();

    private ForumThread() { }

    public static ForumThread Create(Guid organizationId, Guid categoryId, Guid authorId, string title, string content, string? tags = null)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Content is required", nameof(content));

        return new ForumThread
        {
            OrganizationId = organizationId,
            CategoryId = categoryId,
            AuthorId = authorId,
            Title = title.Trim(),
            Slug = GenerateSlug(title),
            Content = content.Trim(),
            ContentType = "Markdown",
            Tags = tags,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Pin()
    {
        // Pinning an already pinned thread leaves UpdatedAt untouched.
        if (!IsPinned)
        {
            IsPinned = true;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void Unpin()
    {
        if (IsPinned)
        {
            IsPinned = false;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void Lock()
    {
        if (!IsLocked)
        {
            IsLocked = true;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void Unlock()
    {
        if (IsLocked)
        {
            IsLocked = false;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// One-way in this class: once IsArchived is true, no method here sets it back.
    /// </summary>
    public void Archive()
    {
        if (!IsArchived)
        {
            IsArchived = true;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Records who replied last and when. DecrementReplies leaves both of these values as they
    /// were.
    /// </summary>
    public void IncrementReplies(Guid userId)
    {
        ReplyCount++;
        LastReplyAt = DateTime.UtcNow;
        LastReplyBy = userId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementReplies()
    {
        // Floors at zero, so removing from a thread with 0 replies keeps 0.
        if (ReplyCount > 0)
            ReplyCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Every call counts, with no per-user check, so one reader viewing twice adds 2.
    /// </summary>
    public void RecordView()
    {
        ViewCount++;
        LastViewedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementLikes()
    {
        LikeCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementLikes()
    {
        if (LikeCount > 0)
            LikeCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAnswer(Guid replyId)
    {
        // The lock is checked first. Calling again on an unlocked thread with another reply id
        // simply replaces AcceptedAnswerId.
        if (IsLocked)
            throw new InvalidOperationException("Cannot mark answer on locked thread.");

        AcceptedAnswerId = replyId;
        IsAnswered = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Has no IsLocked check, so it works on locked threads too.
    /// </summary>
    public void UnmarkAnswer()
    {
        AcceptedAnswerId = null;
        IsAnswered = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateContent(string content)
    {
        // The lock check runs before the content check, so a locked thread given blank content
        // throws InvalidOperationException, not ArgumentException.
        if (IsLocked)
            throw new InvalidOperationException("Cannot edit locked thread.");

        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Content is required", nameof(content));

        Content = content.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTags(string? tags)
    {
        Tags = tags;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Lowercases, then turns each run of characters outside a-z and 0-9 into one hyphen, then
    /// strips hyphens from the ends. For example, "  Hello, World! C#  " becomes "hello, world!
    /// c#", then "hello-world-c-", then "hello-world-c". "Café" gives "caf", and a title of only
    /// symbols like "!!!" gives an empty slug.
    /// </summary>
    private static string GenerateSlug(string value)
    {
        var cleaned = value.Trim().ToLowerInvariant();
        var cleanedAlpha = Regex.Replace(cleaned, "[^a-z0-9]+", "-");
        return cleanedAlpha.Trim('-');
    }
}
