using NorraTia.Application.Messaging.Queries;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Unified inbox service for managing customer communication across all social platforms.
/// </summary>
public interface IDppInboxService
{
    // ============================================================================
    // CONVERSATION MANAGEMENT
    // ============================================================================

    /// <summary>
    /// Get inbox summary counts (new, in progress, resolved, etc.)
    /// </summary>
    Task<InboxSummary> GetSummaryAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get conversations with optional filtering
    /// </summary>
    Task<PagedResult<DppInboxConversation>> GetConversationsAsync(
        Guid organizationId,
        InboxFilter filter,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a single conversation by ID
    /// </summary>
    Task<DppInboxConversation?> GetConversationAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get messages in a conversation
    /// </summary>
    Task<List<DppInboxMessage>> GetMessagesAsync(
        Guid conversationId,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create or update a conversation from an inbound message
    /// </summary>
    Task<DppInboxConversation> CreateOrGetConversationAsync(
        Guid organizationId,
        DppPlatform platform,
        string externalThreadId,
        DppInboxMessageType messageType,
        string? contactName,
        string? contactHandle,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Add an inbound message to a conversation
    /// </summary>
    Task<DppInboxMessage> AddInboundMessageAsync(
        Guid conversationId,
        string content,
        DppInboxMessageType messageType,
        string? externalMessageId = null,
        string? mediaUrls = null,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // REPLY MANAGEMENT
    // ============================================================================

    /// <summary>
    /// Send a reply to a conversation
    /// </summary>
    Task<DppInboxMessage> SendMessageAsync(
        Guid conversationId,
        string content,
        Guid sentByUserId,
        string? mediaUrls = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Assign conversation to a user
    /// </summary>
    Task AssignConversationAsync(
        Guid conversationId,
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unassign conversation
    /// </summary>
    Task UnassignConversationAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // CONVERSATION ACTIONS
    // ============================================================================

    /// <summary>
    /// Mark conversation as resolved
    /// </summary>
    Task ResolveConversationAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reopen a resolved conversation
    /// </summary>
    Task ReopenConversationAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archive a conversation
    /// </summary>
    Task ArchiveConversationAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark conversation as read
    /// </summary>
    Task MarkAsReadAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Star or unstar a conversation
    /// </summary>
    Task ToggleStarAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Add a label to a conversation
    /// </summary>
    Task AddLabelAsync(
        Guid conversationId,
        Guid labelId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a label from a conversation
    /// </summary>
    Task RemoveLabelAsync(
        Guid conversationId,
        Guid labelId,
        CancellationToken cancellationToken = default);
}
