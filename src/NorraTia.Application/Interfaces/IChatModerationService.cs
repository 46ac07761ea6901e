namespace NorraTia.Application.Interfaces;

/// <summary>
/// Moderation analyses and logs chat messages, flags and soft-deletes them, and serves admin review
/// and audit history.
/// </summary>
public interface IChatModerationService
{
    /// <summary>
    /// Analyze a message for potential sensitive content or violations
    /// </summary>
    Task<ChatModerationResult> AnalyzeMessageAsync(string messageContent, Guid senderId, string channelType, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Log a message to ChatLog (called before sending)
    /// </summary>
    Task<NorraTia.Domain.Entities.Moderation.ChatLog> LogMessageAsync(
        Guid senderId,
        string channelType,
        Guid? channelId,
        string messageContent,
        ChatModerationResult? moderationResult = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Flag a message as non-compliant and notify admins
    /// </summary>
    Task FlagMessageAsync(Guid messageId, Guid reporterId, string reason, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Soft-delete a message (keep for audit trail)
    /// </summary>
    Task DeleteMessageAsync(Guid messageId, Guid deletedBy, string reason, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Get flagged messages for admin review
    /// </summary>
    Task<List<NorraTia.Domain.Entities.Moderation.ChatLog>> GetFlaggedMessagesAsync(int skip = 0, int take = 50, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Get message history for a channel (for admin review)
    /// </summary>
    Task<List<NorraTia.Domain.Entities.Moderation.ChatLog>> GetChannelHistoryAsync(
        Guid channelId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Get message history for a user (for audit investigation)
    /// </summary>
    Task<List<NorraTia.Domain.Entities.Moderation.ChatLog>> GetUserChatHistoryAsync(
        Guid userId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100,
        System.Threading.CancellationToken cancellationToken = default);
}
