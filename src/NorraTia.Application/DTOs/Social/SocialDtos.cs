namespace NorraTia.Application.DTOs.Social;

/// <summary>
/// A conversation in the user's inbox: the other person (or the group title), the last message
/// and the user's unread count.
/// </summary>
public class ConversationDto
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public Guid? OtherUserId { get; set; }
    public string? AvatarUrl { get; set; }
    public string LastMessage { get; set; } = string.Empty;
    public DateTime LastMessageAt { get; set; }
    public int UnreadCount { get; set; }
    public bool IsOnline { get; set; }
}

public class MessageDto
{
    public Guid Id { get; set; }
    public Guid SenderId { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
}

/// <summary>
/// A follow between two users, with both users' names and avatars.
/// </summary>
public class ConnectionDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid FollowerUserId { get; set; }
    public string FollowerUserName { get; set; } = string.Empty;
    public string? FollowerAvatarUrl { get; set; }
    public Guid FollowedUserId { get; set; }
    public string FollowedUserName { get; set; } = string.Empty;
    public string? FollowedAvatarUrl { get; set; }
    public bool NotificationsEnabled { get; set; }
    public bool IsMuted { get; set; }
    public bool IsMutual { get; set; }
    public DateTime ConnectedAt { get; set; }
}

/// <summary>
/// A line the user belongs to, with the user's role in it.
/// </summary>
public class LineDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? CoverImageUrl { get; set; }
    public string? IconUrl { get; set; }
    public string LineType { get; set; } = string.Empty;
    public bool IsPublic { get; set; }
    public bool RequiresApproval { get; set; }
    public bool AllowWires { get; set; }
    public bool AllowPlatformTalk { get; set; }
    public Guid CreatedByUserId { get; set; }
    public string CreatedByUserName { get; set; } = string.Empty;
    public int MemberCount { get; set; }
    public int WireCount { get; set; }
    public bool IsMember { get; set; }
    public string? MemberRole { get; set; }
    public DateTime CreatedAt { get; set; }
}
