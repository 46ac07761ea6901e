using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Queries;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles GetUnreadCountQuery for the current user.
/// </summary>
public class GetUnreadCountQueryHandler : IQueryHandler<GetUnreadCountQuery, UnreadCountResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _dbContext;

    public GetUnreadCountQueryHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        IApplicationDbContext dbContext)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _dbContext = dbContext;
    }

    /// <summary>
    /// The total is the messaging service's (capped at 999); the per-conversation counts are the
    /// current user's unread counts in the conversations they have not left.
    /// </summary>
    public async Task<UnreadCountResult> HandleAsync(GetUnreadCountQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        var byConversation = await _dbContext.ConversationParticipants
            .Where(p => p.UserId == userId && !p.HasLeft && p.UnreadCount > 0)
            .ToDictionaryAsync(p => p.ConversationId, p => p.UnreadCount, cancellationToken);

        return new UnreadCountResult
        {
            TotalUnread = await _messagingService.GetUnreadCountAsync(userId),
            UnreadByConversation = byConversation
        };
    }
}
