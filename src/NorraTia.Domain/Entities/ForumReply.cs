/*
 * Represents a reply to a thread that can be nested under another reply, with an accepted-answer
 * flag, a like counter and a moderation flag with its reason. Create fills every field explicitly,
 * including a fresh Guid Id and a zero like count. Each mutator also stamps UpdatedAt. The answer
 * flag here is separate from ForumThread's AcceptedAnswerId, and no method in either class updates
 * the other.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Individual reply to a forum thread
/// </summary>
public class ForumReply : BaseEntity
{
    public Guid ThreadId { get; private set; }
    public virtual ForumThread Thread { get; private set; } = null!;

    /// <summary>
    /// Null marks a top-level reply, and a value points at the reply this one answers.
    /// </summary>
    public Guid? ParentReplyId { get; private set; }
    public virtual ForumReply? ParentReply { get; private set; }

    public Guid AuthorId { get; private set; }
    public virtual ApplicationUser Author { get; private set; } = null!;

    public string Content { get; private set; } = string.Empty;
    /// <summary>
    /// Starts as "Markdown", and no method in the class changes it.
    /// </summary>
    public string ContentType { get; private set; } = "Markdown";
    public bool IsAnswer { get; private set; }
    public int LikeCount { get; private set; }

    public bool IsModerated { get; private set; }
    public string? ModerationReason { get; private set; }

    private ForumReply() { }  // EF Core constructor

    public static ForumReply Create(
        Guid threadId,
        Guid authorId,
        string content,
        Guid? parentReplyId = null)
    {
        // Null, empty and whitespace-only content are all rejected before anything is built.
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Content is required", nameof(content));

        return new ForumReply
        {
            Id = Guid.NewGuid(),
            ThreadId = threadId,
            AuthorId = authorId,
            Content = content.Trim(),
            ContentType = "Markdown",
            ParentReplyId = parentReplyId,
            LikeCount = 0,
            IsAnswer = false,
            IsModerated = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void UpdateContent(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Content is required", nameof(content));

        Content = content.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets only this reply's flag. The thread's AcceptedAnswerId has to be set through
    /// ForumThread.MarkAnswer for the two to agree.
    /// </summary>
    public void MarkAsAnswer()
    {
        IsAnswer = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UnmarkAsAnswer()
    {
        IsAnswer = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementLikes()
    {
        LikeCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementLikes()
    {
        // Floors at zero: calling this with LikeCount at 0 leaves it at 0, but UpdatedAt still
        // changes.
        if (LikeCount > 0)
            LikeCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The reason is stored exactly as given, untrimmed. Unmoderate clears it back to null.
    /// </summary>
    public void Moderate(string reason)
    {
        IsModerated = true;
        ModerationReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unmoderate()
    {
        IsModerated = false;
        ModerationReason = null;
        UpdatedAt = DateTime.UtcNow;
    }
}
