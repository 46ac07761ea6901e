/*
 * Serves a paged read of a conversation's messages. It first checks in the database that the
 * current user is a participant who has not left. It then takes one page from the messaging
 * service and a total count from the database, and maps each message to a MessageDto. The page and
 * the count come from two separate reads, so they can disagree if messages change between them.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.DTOs;
using NorraTia.Application.Messaging.Queries;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles GetConversationMessagesQuery
/// </summary>
public class GetConversationMessagesQueryHandler : IQueryHandler<GetConversationMessagesQuery, PagedResult<MessageDto>>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _dbContext;

    public GetConversationMessagesQueryHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        IApplicationDbContext dbContext)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _dbContext = dbContext;
    }

    /// <summary>
    /// One page of the conversation's messages, newest first, as the messaging service pages them;
    /// messages the sender deleted are left out. Only a participant who has not left may read them.
    /// </summary>
    public async Task<PagedResult<MessageDto>> HandleAsync(GetConversationMessagesQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        // The filter matches both conversation and user, so an unknown conversation fails this
        // check the same way a non-member does.
        var isParticipant = await _dbContext.ConversationParticipants
            .AnyAsync(p => p.ConversationId == request.ConversationId && p.UserId == userId && !p.HasLeft, cancellationToken);

        // The check runs before any message is read, and the exception propagates instead of
        // returning an empty page.
        if (!isParticipant)
        {
            throw new UnauthorizedAccessException("You are not a participant in this conversation");
        }

        var messages = await _messagingService.GetConversationMessagesAsync(request.ConversationId, request.Page, request.PageSize);
        // Only messages not deleted by their sender are counted; a conversation with none gives 0.
        var totalCount = await _dbContext.PrivateMessages
            .CountAsync(m => m.ConversationId == request.ConversationId && !m.IsDeletedBySender, cancellationToken);

        // Page and PageSize are echoed from the request, not from what the service returned.
        return new PagedResult<MessageDto>
        {
            Items = messages.Select(m => new MessageDto
            {
                Id = m.Id,
                ConversationId = m.ConversationId,
                SenderId = m.SenderId,
                Content = m.Content,
                SentAt = m.SentAt,
                IsEdited = m.IsEdited,
                ReplyToMessageId = m.ReplyToMessageId
            }).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }
}
