using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a conversation between users (direct message or group).
/// </summary>
public class MessageConversation : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    
    /// <summary>
    /// Conversation title (for groups). Null for direct messages.
    /// </summary>
    public string? Title { get; set; }
    
    /// <summary>
    /// True for group conversations (3+ participants), false for direct messages (2 participants).
    /// </summary>
    public bool IsGroup { get; set; }
    
    /// <summary>
    /// Optional group avatar URL.
    /// </summary>
    public string? GroupAvatarUrl { get; set; }
    
    /// <summary>
    /// Timestamp of the last message in this conversation.
    /// </summary>
    public DateTime? LastMessageAt { get; set; }
    
    /// <summary>
    /// Preview of the last message content.
    /// </summary>
    public string? LastMessagePreview { get; set; }
    
    /// <summary>
    /// User ID who sent the last message.
    /// </summary>
    public Guid? LastMessageSenderId { get; set; }
    
    /// <summary>
    /// Total number of messages in this conversation.
    /// </summary>
    public int MessageCount { get; set; } = 0;
    
    /// <summary>
    /// Whether this conversation is archived (hidden from main list).
    /// </summary>
    public bool IsArchived { get; set; } = false;
    
    /// <summary>
    /// Whether notifications are muted for this conversation.
    /// </summary>
    public bool IsMuted { get; set; } = false;
    
    // Navigation properties
    public virtual ICollection<ConversationParticipant> Participants { get; set; } = new List<ConversationParticipant>();
    public virtual ICollection<PrivateMessage> Messages { get; set; } = new List<PrivateMessage>();
    
    /// <summary>
    /// Create a direct 1-on-1 conversation between two users.
    /// </summary>
    public static MessageConversation CreateDirect(Guid user1Id, Guid user2Id, Guid organizationId)
    {
        // CreatedAt uses UTC, like every timestamp these entities set.
        var conversation = new MessageConversation
        {
            IsGroup = false,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
        
        // Both participants get the flag value false, so the two sides of a direct conversation
        // are created alike. Passing the same id twice is not rejected and adds two entries for
        // one user.
        conversation.Participants.Add(ConversationParticipant.Create(conversation.Id, user1Id, false));
        conversation.Participants.Add(ConversationParticipant.Create(conversation.Id, user2Id, false));
        
        return conversation;
    }
    
    /// <summary>
    /// Create a group conversation with 3+ participants.
    /// </summary>
    public static MessageConversation CreateGroup(string title, Guid organizationId, List<Guid> participantIds)
    {
        // The minimum here is two ids, so a list of exactly two is accepted and still produces
        // IsGroup = true.
        if (participantIds.Count < 2)
            throw new InvalidOperationException("Group conversations require at least 2 participants");
        
        var conversation = new MessageConversation
        {
            Title = title,
            IsGroup = true,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
        
        // Ids are added in list order and duplicates are not removed, so a repeated id adds a
        // repeated participant.
        foreach (var userId in participantIds)
        {
            conversation.Participants.Add(ConversationParticipant.Create(conversation.Id, userId, false));
        }
        
        return conversation;
    }
    
    /// <summary>
    /// Update the last message metadata.
    /// </summary>
    public void UpdateLastMessage(Guid senderId, string preview)
    {
        LastMessageSenderId = senderId;
        // Previews longer than 100 characters keep their first 100 and gain "...", so a
        // 150-character message is stored as 103 characters. A null preview throws here.
        LastMessagePreview = preview.Length > 100 ? preview.Substring(0, 100) + "..." : preview;
        LastMessageAt = DateTime.UtcNow;
        // MessageCount goes up by exactly one per call, so call this once for each message sent.
        MessageCount++;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Archive this conversation.
    /// </summary>
    public void Archive()
    {
        // Archive and Mute only set their flags; neither has a reverse method on this type.
        IsArchived = true;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Mute notifications for this conversation.
    /// </summary>
    public void Mute()
    {
        IsMuted = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
