/*
 * Holds one forum thread's fields as plain settable properties with no logic. The code that builds
 * it fills the counters and flags, and nothing here keeps them consistent with each other.
 */
namespace NorraTia.Application.DTOs.Forums;

/// <summary>
/// A forum thread as the thread detail result carries it.
/// </summary>
public class ForumThreadDto
{
    public Guid Id { get; set; }
    public Guid CategoryId { get; set; }
    public Guid AuthorId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public bool IsLocked { get; set; }
    public bool IsAnswered { get; set; }
    /// <summary>
    /// Null when no reply is marked as accepted; nothing in this class ties it to IsAnswered.
    /// </summary>
    public Guid? AcceptedAnswerId { get; set; }
    public int ReplyCount { get; set; }
    public int ViewCount { get; set; }
    public int LikeCount { get; set; }
    public DateTime? LastReplyAt { get; set; }
    public string? Tags { get; set; }
    public DateTime CreatedAt { get; set; }
}
