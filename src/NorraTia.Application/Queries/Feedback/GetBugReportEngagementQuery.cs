using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query to get engagement details for a bug report (comments, follow status, MeToo status)
/// </summary>
public class GetBugReportEngagementQuery : IQuery<GetBugReportEngagementResult>
{
    /// <summary>
    /// The report whose engagement is returned; soft-deleted reports count as not found.
    /// </summary>
    public Guid BugReportId { get; set; }
    /// <summary>
    /// The user whose own vote and follow state is reported; the totals and comments do not depend
    /// on this user.
    /// </summary>
    public Guid UserId { get; set; }
}

/// <summary>
/// Result containing engagement details for a bug report
/// </summary>
public class GetBugReportEngagementResult
{
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Set only when IsSuccess is false.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Whether the current user has voted "Me Too" on this report
    /// </summary>
    public bool HasVotedMeToo { get; set; }

    /// <summary>
    /// Whether the current user is following this report
    /// </summary>
    public bool IsFollowing { get; set; }

    /// <summary>
    /// Whether the current user wants notifications on status change
    /// </summary>
    public bool NotifyOnStatusChange { get; set; }

    /// <summary>
    /// Whether the current user wants notifications on comments
    /// </summary>
    public bool NotifyOnComments { get; set; }

    /// <summary>
    /// Total "Me Too" votes
    /// </summary>
    public int MeTooCount { get; set; }

    /// <summary>
    /// Total followers
    /// </summary>
    public int FollowerCount { get; set; }

    /// <summary>
    /// Total comments
    /// </summary>
    public int CommentCount { get; set; }

    /// <summary>
    /// Comments on this report
    /// </summary>
    public List<BugReportCommentDto> Comments { get; set; } = new();
}

/// <summary>
/// DTO for a bug report comment
/// </summary>
public class BugReportCommentDto
{
    /// <summary>
    /// Projection of a comment; UserName and UserAvatarUrl keep their defaults unless filled in
    /// elsewhere, since the handler does not set them.
    /// </summary>
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? UserAvatarUrl { get; set; }
    public string Content { get; set; } = string.Empty;
    public bool IsFromAdmin { get; set; }
    /// <summary>
    /// Null for a top-level comment; otherwise the ID of the comment it replies to.
    /// </summary>
    public Guid? ParentCommentId { get; set; }
    public DateTime CreatedAt { get; set; }
}
