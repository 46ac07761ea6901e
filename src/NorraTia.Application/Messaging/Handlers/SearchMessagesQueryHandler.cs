using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.DTOs;
using NorraTia.Application.Messaging.Queries;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles SearchMessagesQuery
/// </summary>
public class SearchMessagesQueryHandler : IQueryHandler<SearchMessagesQuery, PagedResult<MessageDto>>
{
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _dbContext;

    public SearchMessagesQueryHandler(
        ICurrentUserService currentUserService,
        IApplicationDbContext dbContext)
    {
        _currentUserService = currentUserService;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Finds messages whose text holds the search term, ignoring case, in the conversations the
    /// current user takes part in (or the one named), newest first; messages the sender deleted are
    /// left out.
    /// </summary>
    public async Task<PagedResult<MessageDto>> HandleAsync(SearchMessagesQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        var term = request.SearchTerm.Trim().ToLower();
        var conversationIds = _dbContext.ConversationParticipants
            .Where(p => p.UserId == userId && !p.HasLeft)
            .Select(p => p.ConversationId);

        var messages = _dbContext.PrivateMessages
            .Where(m => conversationIds.Contains(m.ConversationId) && !m.IsDeletedBySender && m.Content.ToLower().Contains(term));

        if (request.ConversationId.HasValue)
        {
            messages = messages.Where(m => m.ConversationId == request.ConversationId.Value);
        }

        var totalCount = await messages.CountAsync(cancellationToken);
        var items = await messages
            .OrderByDescending(m => m.SentAt)
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(m => new MessageDto
            {
                Id = m.Id,
                ConversationId = m.ConversationId,
                SenderId = m.SenderId,
                Content = m.Content,
                SentAt = m.SentAt,
                IsEdited = m.IsEdited,
                ReplyToMessageId = m.ReplyToMessageId
            })
            .ToListAsync(cancellationToken);

        return new PagedResult<MessageDto>
        {
            Items = items,
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }
}
