using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for private messaging system
/// Handles conversations (1:1 and group DMs), messages, and conversation management
/// </summary>
public interface IMessagingService
{
    // Conversation Management
    /// <summary>
    /// Creates a new direct conversation between two users
    /// </summary>
    Task<MessageConversation> CreateDirectConversationAsync(Guid user1Id, Guid user2Id);

    /// <summary>
    /// Creates a new group conversation
    /// </summary>
    Task<MessageConversation> CreateGroupConversationAsync(string title, List<Guid> participantIds);

    /// <summary>
    /// Gets a conversation by ID
    /// </summary>
    Task<MessageConversation?> GetConversationAsync(Guid conversationId);

    /// <summary>
    /// Gets a direct conversation between two users
    /// </summary>
    Task<MessageConversation?> GetDirectConversationAsync(Guid user1Id, Guid user2Id);

    /// <summary>
    /// Gets all conversations for a user
    /// </summary>
    Task<IEnumerable<MessageConversation>> GetUserConversationsAsync(Guid userId, bool includeArchived = false);

    /// <summary>
    /// Archives a conversation
    /// </summary>
    Task ArchiveConversationAsync(Guid conversationId, Guid userId);

    /// <summary>
    /// Unarchives a conversation
    /// </summary>
    Task UnarchiveConversationAsync(Guid conversationId, Guid userId);

    /// <summary>
    /// Mutes notifications for a conversation
    /// </summary>
    Task MuteConversationAsync(Guid conversationId, Guid userId);

    /// <summary>
    /// Unmutes notifications for a conversation
    /// </summary>
    Task UnmuteConversationAsync(Guid conversationId, Guid userId);

    /// <summary>
    /// Leaves a conversation (removes participant)
    /// </summary>
    Task LeaveConversationAsync(Guid conversationId, Guid userId);

    // Message Management
    /// <summary>
    /// Sends a message in a conversation
    /// </summary>
    Task<PrivateMessage> SendMessageAsync(
        Guid conversationId,
        Guid senderId,
        string content,
        MessageType type = MessageType.Text,
        Guid? replyToMessageId = null);

    /// <summary>
    /// Gets a message by ID
    /// </summary>
    Task<PrivateMessage?> GetMessageAsync(Guid messageId);

    /// <summary>
    /// Gets messages from a conversation with pagination
    /// </summary>
    Task<IEnumerable<PrivateMessage>> GetConversationMessagesAsync(
        Guid conversationId,
        int page = 1,
        int pageSize = 50);

    /// <summary>
    /// Edits a message
    /// </summary>
    Task<PrivateMessage> EditMessageAsync(Guid messageId, Guid userId, string newContent);

    /// <summary>
    /// Deletes a message (soft delete)
    /// </summary>
    Task DeleteMessageAsync(Guid messageId, Guid userId);

    /// <summary>
    /// Marks a message as read
    /// </summary>
    Task MarkMessageAsReadAsync(Guid messageId, Guid userId);

    /// <summary>
    /// Marks all messages in a conversation as read
    /// </summary>
    Task MarkConversationAsReadAsync(Guid conversationId, Guid userId);

    // Participant Management
    /// <summary>
    /// Gets participants of a conversation
    /// </summary>
    Task<IEnumerable<ConversationParticipant>> GetParticipantsAsync(Guid conversationId);

    /// <summary>
    /// Adds a participant to a group conversation
    /// </summary>
    Task AddParticipantAsync(Guid conversationId, Guid userId, Guid addedByUserId);

    /// <summary>
    /// Removes a participant from a group conversation
    /// </summary>
    Task RemoveParticipantAsync(Guid conversationId, Guid userId, Guid removedByUserId);

    /// <summary>
    /// Promotes a participant to admin
    /// </summary>
    Task PromoteToAdminAsync(Guid conversationId, Guid userId, Guid promotedByUserId);

    /// <summary>
    /// Demotes a participant from admin
    /// </summary>
    Task DemoteFromAdminAsync(Guid conversationId, Guid userId, Guid demotedByUserId);

    // Search and Filtering
    /// <summary>
    /// Gets unread message count for user
    /// </summary>
    Task<int> GetUnreadCountAsync(Guid userId);

    /// <summary>
    /// Gets conversations with unread messages
    /// </summary>
    Task<IEnumerable<MessageConversation>> GetUnreadConversationsAsync(Guid userId);

    // Presence
    /// <summary>
    /// Updates typing status in a conversation
    /// </summary>
    Task UpdateTypingStatusAsync(Guid conversationId, Guid userId, bool isTyping);
}
