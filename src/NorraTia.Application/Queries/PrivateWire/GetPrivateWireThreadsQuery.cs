using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.PrivateWire;

/// <summary>
/// Query to get all private conversation threads for a user, sorted by most recent activity.
/// </summary>
public class GetPrivateWireThreadsQuery : IQuery<List<PrivateWireThreadDto>>
{
    /// <summary>
    /// User requesting their threads
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Number of threads to return (default 50)
    /// </summary>
    public int PageSize { get; set; } = 50;

    /// <summary>
    /// Page number (1-indexed)
    /// </summary>
    public int PageNumber { get; set; } = 1;
}

/// <summary>
/// DTO representing a conversation thread with another user
/// </summary>
public class PrivateWireThreadDto
{
    /// <summary>
    /// The other participant's user ID
    /// </summary>
    public Guid OtherUserId { get; set; }

    /// <summary>
    /// Other user's display name
    /// </summary>
    public string OtherUserDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Other user's username
    /// </summary>
    public string OtherUserName { get; set; } = string.Empty;

    /// <summary>
    /// Other user's avatar URL
    /// </summary>
    public string? OtherUserAvatarUrl { get; set; }

    /// <summary>
    /// Timestamp of most recent wire in this thread
    /// </summary>
    public DateTime LastWireAt { get; set; }

    /// <summary>
    /// Preview of the last wire's content
    /// </summary>
    public string LastWirePreview { get; set; } = string.Empty;

    /// <summary>
    /// Whether the last wire was sent by the requesting user
    /// </summary>
    public bool LastWireIsOwn { get; set; }

    /// <summary>
    /// Number of unread wires in this thread for the requesting user
    /// </summary>
    public int UnreadCount { get; set; }

    /// <summary>
    /// Whether the other user is currently online
    /// </summary>
    public bool IsOnline { get; set; }

    /// <summary>
    /// Other user's last seen timestamp (when offline)
    /// </summary>
    public DateTime? LastSeen { get; set; }
}
