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
