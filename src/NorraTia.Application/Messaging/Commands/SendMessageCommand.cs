/*
 * Request to post a message into a conversation, optionally replying to another message and
 * carrying attachment URLs.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

public record SendMessageCommand() : ICommand<SendMessageResult>
{
    public Guid ConversationId { get; init; }
    public string Content { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Text when left unset.
    /// </summary>
    public MessageType MessageType { get; init; } = MessageType.Text;
    public Guid? ReplyToMessageId { get; init; }
    public List<string> AttachmentUrls { get; init; } = new();
}
