/*
 * Stores one message inside a conversation, along with its read, edit and sender-side delete
 * state. Create starts the message unread, with SentAt and CreatedAt in UTC. MarkAsRead, Edit and
 * DeleteBySender each set their own flag and timestamp and stamp UpdatedAt.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

public class PrivateMessage : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid ConversationId { get; set; }
    public virtual MessageConversation Conversation { get; set; } = null!;

    public Guid SenderId { get; set; }
    public virtual ApplicationUser Sender { get; set; } = null!;

    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Create does not set this, so it stays null until it is assigned directly.
    /// </summary>
    public string? Attachments { get; set; } // JSON array of file URLs
    public MessageType MessageType { get; set; } = MessageType.Text;

    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public bool IsEdited { get; set; }
    public DateTime? EditedAt { get; set; }
    public bool IsDeletedBySender { get; set; }

    public DateTime SentAt { get; set; }

    public Guid? ReplyToMessageId { get; set; }
    public virtual PrivateMessage? ReplyToMessage { get; set; }

    public static PrivateMessage Create(
        Guid conversationId,
        Guid senderId,
        string content,
        Guid organizationId,
        MessageType type = MessageType.Text)
    {
        return new PrivateMessage
        {
            ConversationId = conversationId,
            SenderId = senderId,
            Content = content,
            OrganizationId = organizationId,
            MessageType = type,
            IsRead = false,
            SentAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void MarkAsRead()
    {
        // Only the first call sets ReadAt, so later calls keep the original read time and do not
        // bump UpdatedAt.
        if (!IsRead)
        {
            IsRead = true;
            ReadAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void Edit(string newContent)
    {
        // Content is replaced without any check, and EditedAt moves on every call.
        Content = newContent;
        IsEdited = true;
        EditedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DeleteBySender()
    {
        // Only the sender-side flag changes; Content and the conversation link are kept on the
        // row.
        IsDeletedBySender = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
