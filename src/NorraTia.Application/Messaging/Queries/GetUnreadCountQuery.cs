/*
 * Parameterless unread-count query; its result holds a total and per-conversation counts keyed by
 * conversation id.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Queries;

public record GetUnreadCountQuery : IQuery<UnreadCountResult>;

public record UnreadCountResult
{
    public int TotalUnread { get; init; }
    public Dictionary<Guid, int> UnreadByConversation { get; init; } = new();
}
