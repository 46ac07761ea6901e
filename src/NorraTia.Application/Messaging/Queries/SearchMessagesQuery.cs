/*
 * Paged message search query: pages start at 1, default 20 items each, and ConversationId is
 * optional.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Messaging.DTOs;

namespace NorraTia.Application.Messaging.Queries;

public record SearchMessagesQuery : IQuery<PagedResult<MessageDto>>
{
    public string SearchTerm { get; init; } = string.Empty;
    public Guid? ConversationId { get; init; }
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
}
