namespace NorraTia.Application.DTOs.Social;

/// <summary>
/// A circuit chat message with its sender's name and avatar, and whether the reader sent it.
/// </summary>
public class ChatMessageDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public Guid? CircuitId { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? ReplyToMessageId { get; set; }
    public bool IsEdited { get; set; }
    public DateTime? EditedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsOwnMessage { get; set; }
}
