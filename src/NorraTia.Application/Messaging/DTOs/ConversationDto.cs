namespace NorraTia.Application.Messaging.DTOs;

/// <summary>
/// DTO for conversation summary (list view)
/// </summary>
public record ConversationDto
{
    public Guid Id { get; init; }
    public string? Title { get; init; }
    public bool IsGroup { get; init; }
    public string? GroupAvatarUrl { get; init; }

    // Last message preview
    public DateTime? LastMessageAt { get; init; }
    /// <summary>
    /// Summary used in list views; sender and preview fields are null when the conversation has no
    /// messages yet.
    /// </summary>
    public string? LastMessagePreview { get; init; }
    public Guid? LastMessageSenderId { get; init; }
    public string? LastMessageSenderName { get; init; }

    // Message stats
    public int MessageCount { get; init; }
    /// <summary>
    /// Counts, archive and mute state are per user and describe the current user's view of the
    /// conversation.
    /// </summary>
    public int UnreadCount { get; init; }

    // Current user's state
    public bool IsArchived { get; init; }
    public bool IsMuted { get; init; }

    // Participants
    public List<ParticipantSummaryDto> Participants { get; init; } = new();

    public DateTime CreatedAt { get; init; }
}

/// <summary>
/// Detailed conversation DTO with all data
/// </summary>
public record ConversationDetailsDto : ConversationDto
{
    /// <summary>
    /// Kept separate from the inherited summary Participants list, so both may be filled and must
    /// be kept consistent.
    /// </summary>
    public List<ParticipantDto> DetailedParticipants { get; init; } = new();
    /// <summary>
    /// These flags are worked out for the current user when the object is built and do not change
    /// if roles change later.
    /// </summary>
    public bool IsCurrentUserAdmin { get; init; }
    public bool CanCurrentUserLeave { get; init; }
    public bool CanCurrentUserAddParticipants { get; init; }
}

/// <summary>
/// A participant as shown in a conversation list.
/// </summary>
public record ParticipantSummaryDto
{
    public Guid UserId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string? AvatarUrl { get; init; }
    public bool IsOnline { get; init; }
}

/// <summary>
/// A participant with their role and read state in the conversation.
/// </summary>
public record ParticipantDto : ParticipantSummaryDto
{
    public bool IsAdmin { get; init; }
    public bool IsMuted { get; init; }
    public bool HasLeft { get; init; }
    public DateTime JoinedAt { get; init; }
    public DateTime? LeftAt { get; init; }
    public DateTime? LastReadAt { get; init; }
    public bool IsTyping { get; init; }
}

/// <summary>
/// A message of a conversation.
/// </summary>
public record MessageDto
{
    public Guid Id { get; init; }
    public Guid ConversationId { get; init; }
    public Guid SenderId { get; init; }
    public string Content { get; init; } = string.Empty;
    public DateTime SentAt { get; init; }
    public bool IsEdited { get; init; }
    public Guid? ReplyToMessageId { get; init; }
}
