using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Forums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Forums;

/// <summary>
/// Query to get forum thread details with replies.
/// </summary>
public class GetForumThreadDetailQuery : IQuery<GetForumThreadDetailResult>
{
    public Guid ThreadId { get; set; }
    public Guid? ViewerId { get; set; }
}

/// <summary>
/// Result of getting forum thread details.
/// </summary>
public class GetForumThreadDetailResult
{
    public bool Success { get; set; }
    public ForumThreadDto? Thread { get; set; }
    public List<ForumReplyDto> Replies { get; set; } = new();
    public bool UserHasLiked { get; set; }
    public string? ErrorMessage { get; set; }
}
