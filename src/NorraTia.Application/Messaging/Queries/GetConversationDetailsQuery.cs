using NorraTia.Application.Messaging.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Queries;

/// <summary>
/// Query to get details for a specific conversation.
/// </summary>
public record GetConversationDetailsQuery : IQuery<ConversationDetailsDto>
{
    /// <summary>
    /// The conversation ID.
    /// </summary>
    public Guid ConversationId { get; init; }
}

/// <summary>
/// Query to get paginated messages in a conversation.
/// </summary>
public record GetConversationMessagesQuery : IQuery<PagedResult<MessageDto>>
{
    /// <summary>
    /// The conversation ID.
    /// </summary>
    public Guid ConversationId { get; init; }

    /// <summary>
    /// Page number (1-based).
    /// </summary>
    public int Page { get; init; } = 1;

    /// <summary>
    /// Number of messages per page.
    /// </summary>
    public int PageSize { get; init; } = 50;
}
