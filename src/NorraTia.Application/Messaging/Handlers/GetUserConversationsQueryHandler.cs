using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.DTOs;
using NorraTia.Application.Messaging.Queries;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles GetUserConversationsQuery
/// </summary>
public class GetUserConversationsQueryHandler : IQueryHandler<GetUserConversationsQuery, List<ConversationDto>>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _dbContext;
    private readonly IPresenceService? _presenceService;

    public GetUserConversationsQueryHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        IApplicationDbContext dbContext,
        IServiceProvider serviceProvider)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        // A service provider is injected only so this lookup can return null instead of failing
        // construction.
        _dbContext = dbContext;
        // Presence is optional: where no presence service is registered every participant reads
        // as offline.
        _presenceService = serviceProvider.GetService<IPresenceService>();
    }

    /// <summary>
    /// Lists the current user's conversations, newest message first, from the messaging service.
    /// Unread count, archive and mute are the current user's own; a conversation the user archived
    /// is left out unless IncludeArchived is set.
    /// </summary>
    public async Task<List<ConversationDto>> HandleAsync(GetUserConversationsQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        // Every conversation the service returns must list the current user as an active
        // participant, or First throws. The archive filter is applied again here against the
        // user's own participant row.
        var conversations = (await _messagingService.GetUserConversationsAsync(userId, request.IncludeArchived))
            .Select(c => (Conversation: c, Me: c.Participants.First(p => p.UserId == userId && !p.HasLeft)))
            .Where(x => request.IncludeArchived || !x.Me.IsArchived)
            .ToList();

        // Sender names are loaded in one query for the distinct IDs, not one per conversation.
        var senderIds = conversations
            .Where(x => x.Conversation.LastMessageSenderId.HasValue)
            .Select(x => x.Conversation.LastMessageSenderId!.Value)
            .Distinct()
            .ToList();
        // A sender missing from Users gets a null name, not an error.
        var senderNames = await _dbContext.Users
            .Where(u => senderIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, cancellationToken);
        // Presence is asked only for active participants, once per user across all conversations.
        var presence = _presenceService == null
            ? new Dictionary<Guid, bool>()
            : await _presenceService.GetUserPresenceAsync(conversations
                .SelectMany(x => x.Conversation.Participants.Where(p => !p.HasLeft).Select(p => p.UserId))
                .Distinct());

        return conversations.Select(x => new ConversationDto
        {
            Id = x.Conversation.Id,
            Title = x.Conversation.IsGroup
                ? x.Conversation.Title
                : x.Conversation.Participants.FirstOrDefault(p => p.UserId != userId && !p.HasLeft)?.User?.DisplayName ?? "Unknown User",
            IsGroup = x.Conversation.IsGroup,
            GroupAvatarUrl = x.Conversation.GroupAvatarUrl,
            LastMessageAt = x.Conversation.LastMessageAt,
            LastMessagePreview = x.Conversation.LastMessagePreview,
            LastMessageSenderId = x.Conversation.LastMessageSenderId,
            LastMessageSenderName = x.Conversation.LastMessageSenderId is { } senderId
                ? senderNames.GetValueOrDefault(senderId)
                : null,
            MessageCount = x.Conversation.MessageCount,
            UnreadCount = x.Me.UnreadCount,
            IsArchived = x.Me.IsArchived,
            IsMuted = x.Me.IsMuted,
            Participants = x.Conversation.Participants
                .Where(p => !p.HasLeft)
                .Select(p => new ParticipantSummaryDto
                {
                    UserId = p.UserId,
                    DisplayName = p.User?.DisplayName ?? "Unknown",
                    AvatarUrl = p.User?.ProfilePictureUrl,
                    IsOnline = presence.GetValueOrDefault(p.UserId, false)
                })
                .ToList(),
            CreatedAt = x.Conversation.CreatedAt
        }).ToList();
    }
}
