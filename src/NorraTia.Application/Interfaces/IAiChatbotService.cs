using NorraTia.Application.DTOs.AiChat;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for AI-powered chatbot assistant
/// Provides natural language interface for railway asset documentation queries
/// </summary>
public interface IAiChatbotService
{
    /// <summary>
    /// Send a message to the AI chatbot and get a response
    /// </summary>
    /// <param name="organizationId">Organization ID for multi-tenant isolation</param>
    /// <param name="userId">User ID sending the message</param>
    /// <param name="conversationId">Optional conversation ID to continue existing conversation</param>
    /// <param name="message">User's message</param>
    /// <param name="attachments">Optional file attachments</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>AI response with suggestions</returns>
    Task<AiChatResponseDto> SendMessageAsync(
        Guid organizationId,
        Guid userId,
        Guid? conversationId,
        string message,
        List<ChatAttachmentDto>? attachments = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get conversation history for a user
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="userId">User ID</param>
    /// <param name="take">Maximum number of conversations to retrieve</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of recent conversations</returns>
    Task<List<AiChatConversationDto>> GetConversationsAsync(
        Guid organizationId,
        Guid userId,
        int take = 20,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get messages for a specific conversation
    /// </summary>
    /// <param name="conversationId">Conversation ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of messages in conversation</returns>
    Task<List<AiChatMessageDto>> GetConversationMessagesAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a conversation
    /// </summary>
    /// <param name="conversationId">Conversation ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task DeleteConversationAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);
}
