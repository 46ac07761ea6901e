using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Chatbot service for automated responses and conversation handling.
/// </summary>
public interface IDppChatbotService
{
    // ============================================================================
    // CONFIGURATION
    // ============================================================================

    /// <summary>
    /// Get chatbot configuration for an organization.
    /// </summary>
    Task<DppChatbotConfig?> GetConfigAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create or update chatbot configuration.
    /// </summary>
    Task<DppChatbotConfig> CreateOrUpdateConfigAsync(
        Guid organizationId,
        ChatbotConfigUpdate config,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enable the chatbot.
    /// </summary>
    Task EnableChatbotAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Disable the chatbot.
    /// </summary>
    Task DisableChatbotAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // CONVERSATION HANDLING
    // ============================================================================

    /// <summary>
    /// Process an incoming message and generate a chatbot response.
    /// </summary>
    Task<ChatbotResponse> ProcessInboundMessageAsync(
        Guid conversationId,
        string message,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Start a new chatbot conversation for an inbox conversation.
    /// </summary>
    Task<DppChatbotConversation> StartChatbotConversationAsync(
        Guid inboxConversationId,
        Guid chatbotConfigId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Hand off a conversation from chatbot to human.
    /// </summary>
    Task HandOffConversationAsync(
        Guid chatbotConversationId,
        Guid userId,
        string reason,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // STATISTICS
    // ============================================================================

    /// <summary>
    /// Get chatbot performance statistics.
    /// </summary>
    Task<ChatbotStats> GetStatsAsync(
        Guid organizationId,
        DateTime? since = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Record chatbot satisfaction feedback.
    /// </summary>
    Task RecordFeedbackAsync(
        Guid chatbotConversationId,
        int satisfaction,
        string? comment = null,
        CancellationToken cancellationToken = default);
}
