/*
 * Carries the outcome of sending a message: its identifiers, content and type, plus a Success flag
 * and optional Error text.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Messaging.Commands;

/// <summary>
/// Result of sending a message.
/// </summary>
public record SendMessageResult
{
    public Guid MessageId { get; init; }
    public Guid ConversationId { get; init; }
    public Guid SenderId { get; init; }
    public string Content { get; init; } = string.Empty;
    public MessageType MessageType { get; init; }
    public DateTime SentAt { get; init; }
    /// <summary>
    /// Stays null unless attachment URLs are set.
    /// </summary>
    public List<string>? AttachmentUrls { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}
