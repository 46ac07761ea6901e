/*
 * Tracks one user's membership in a message conversation, including join and leave times, read
 * position and an unread counter. Create starts the counter at zero, IncrementUnread raises it by
 * one per call, and MarkAsRead records the last read message and resets the counter. Leave flags
 * the departure without clearing the participant's settings or read state.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Conversation Participant - Users in a conversation
/// </summary>
public class ConversationParticipant : BaseEntity
{
    public Guid ConversationId { get; set; }
    public virtual MessageConversation Conversation { get; set; } = null!;
    
    public Guid UserId { get; set; }
    public virtual ApplicationUser User { get; set; } = null!;

    public DateTime JoinedAt { get; set; }
    public DateTime? LeftAt { get; set; }

    // Read status
    public Guid? LastReadMessageId { get; set; }
    public DateTime? LastReadAt { get; set; }
    public int UnreadCount { get; set; }

    // Settings
    public bool IsMuted { get; set; }
    public bool IsArchived { get; set; }
    public bool IsAdmin { get; set; }
    public bool HasLeft { get; set; }

    // Nickname in conversation
    public string? Nickname { get; set; }

    public static ConversationParticipant Create(Guid conversationId, Guid userId, bool isAdmin = false)
    {
        return new ConversationParticipant
        {
            ConversationId = conversationId,
            UserId = userId,
            JoinedAt = DateTime.UtcNow,
            IsAdmin = isAdmin,
            UnreadCount = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void MarkAsRead(Guid lastMessageId)
    {
        LastReadMessageId = lastMessageId;
        LastReadAt = DateTime.UtcNow;
        // The counter resets whatever lastMessageId is, so three IncrementUnread calls followed by
        // MarkAsRead leave UnreadCount at 0.
        UnreadCount = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementUnread()
    {
        // This method checks neither HasLeft nor IsMuted, so the counter grows for any participant
        // it is called on.
        UnreadCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Leave()
    {
        HasLeft = true;
        LeftAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
