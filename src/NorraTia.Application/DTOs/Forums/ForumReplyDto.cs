namespace NorraTia.Application.DTOs.Forums;

/// <summary>
/// One reply to a forum thread as the thread detail result carries it; ParentReplyId is null for a
/// top-level reply.
/// </summary>
public class ForumReplyDto
{
    public Guid Id { get; set; }
    public Guid? ParentReplyId { get; set; }
    public Guid AuthorId { get; set; }
    public string Content { get; set; } = string.Empty;
    public bool IsAnswer { get; set; }
    public int LikeCount { get; set; }
    public bool IsModerated { get; set; }
    public DateTime CreatedAt { get; set; }
}
