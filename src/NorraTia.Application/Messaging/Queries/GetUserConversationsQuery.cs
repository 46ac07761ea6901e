/*
 * Query returning a list of conversation DTOs; IncludeArchived defaults to false.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Messaging.DTOs;

namespace NorraTia.Application.Messaging.Queries;

public record GetUserConversationsQuery : IQuery<List<ConversationDto>>
{
    public bool IncludeArchived { get; init; }
}
