namespace NorraTia.Application.DTOs.ClubChat;

/// <summary>
/// A single message in the club chat. Carries the raw UserId so the caller can
/// decide per-viewer how to show the author.
/// </summary>
public class ClubChatMessageDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string UserDisplayName { get; set; } = string.Empty;
    public string MessageText { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public DateTime? EditedAt { get; set; }
    /// <summary>
    /// This is set per viewer, so one stored message maps to different values for different
    /// readers.
    /// </summary>
    public bool IsOwnMessage { get; set; }
}

/// <summary>
/// A page of club chat messages, with whether older history exists.
/// </summary>
public class GetClubChatMessagesResult
{
    public List<ClubChatMessageDto> Messages { get; set; } = new();
    /// <summary>
    /// True means a further page can be requested before the oldest message in Messages.
    /// </summary>
    public bool HasOlderMessages { get; set; }
}

/// <summary>
/// Returned to a member after they post a message, with the stored message's id
/// and timestamp.
/// </summary>
public class SendClubChatMessageResult
{
    public Guid MessageId { get; set; }
    public DateTime SentAt { get; set; }
}
