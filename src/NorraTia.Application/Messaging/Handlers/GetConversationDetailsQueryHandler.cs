using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.DTOs;
using NorraTia.Application.Messaging.Queries;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles GetConversationDetailsQuery
/// </summary>
public class GetConversationDetailsQueryHandler
    : IQueryHandler<GetConversationDetailsQuery, ConversationDetailsDto>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _dbContext;
    private readonly IPresenceService _presenceService;

    public GetConversationDetailsQueryHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        IApplicationDbContext dbContext,
        IPresenceService presenceService)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _dbContext = dbContext;
        _presenceService = presenceService;
    }

    public async Task<ConversationDetailsDto> HandleAsync(
        GetConversationDetailsQuery request,
        CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        var conversation = await _messagingService.GetConversationAsync(request.ConversationId);

        if (conversation == null)
        {
            throw new InvalidOperationException($"Conversation {request.ConversationId} not found");
        }

        // Verify user is a participant
        var currentParticipant = conversation.Participants
            .FirstOrDefault(p => p.UserId == userId && !p.HasLeft);

        if (currentParticipant == null)
        {
            throw new UnauthorizedAccessException("You are not a participant in this conversation");
        }

        // Calculate unread message count for current user
        var unreadCount = await _dbContext.PrivateMessages
            .CountAsync(m => m.ConversationId == conversation.Id &&
                             m.SenderId != userId &&
                             !m.IsRead, cancellationToken);

        // Filter out participants who have left
        var activeParticipantIds = conversation.Participants
            .Where(p => !p.HasLeft)
            .Select(p => p.UserId)
            .ToList();

        // Get presence status for active participants
        var presenceStatus = await _presenceService.GetUserPresenceAsync(activeParticipantIds);

        var detailedParticipants = conversation.Participants
            .Where(p => !p.HasLeft) // Only include active participants
            .Select(p => new ParticipantDto
            {
                UserId = p.UserId,
                DisplayName = p.User?.DisplayName ?? "Unknown",
                AvatarUrl = p.User?.ProfilePictureUrl,
                IsOnline = presenceStatus.GetValueOrDefault(p.UserId, false),
                IsAdmin = p.IsAdmin,
                IsMuted = p.IsMuted,
                HasLeft = p.HasLeft,
                JoinedAt = p.JoinedAt,
                LeftAt = p.LeftAt,
                LastReadAt = p.LastReadAt,
                IsTyping = false
            })
            .ToList();

        var summaryParticipants = detailedParticipants.Select(p => new ParticipantSummaryDto
        {
            UserId = p.UserId,
            DisplayName = p.DisplayName,
            AvatarUrl = p.AvatarUrl,
            IsOnline = p.IsOnline
        }).ToList();

        // Resolve last message sender name
        string? senderName = null;
        if (conversation.LastMessageSenderId.HasValue)
        {
            var sender = await _dbContext.Users.FindAsync(
                new object[] { conversation.LastMessageSenderId.Value },
                cancellationToken);
            senderName = sender?.DisplayName;
        }

        return new ConversationDetailsDto
        {
            Id = conversation.Id,
            Title = conversation.IsGroup ? conversation.Title : GetDirectMessageTitle(conversation, userId),
            IsGroup = conversation.IsGroup,
            GroupAvatarUrl = conversation.GroupAvatarUrl,
            LastMessageAt = conversation.LastMessageAt,
            LastMessagePreview = conversation.LastMessagePreview,
            LastMessageSenderId = conversation.LastMessageSenderId,
            LastMessageSenderName = senderName,
            MessageCount = conversation.MessageCount,
            UnreadCount = unreadCount,
            IsArchived = conversation.IsArchived,
            IsMuted = conversation.IsMuted,
            Participants = summaryParticipants,
            DetailedParticipants = detailedParticipants,
            CreatedAt = conversation.CreatedAt,
            IsCurrentUserAdmin = currentParticipant.IsAdmin,
            CanCurrentUserLeave = true,
            CanCurrentUserAddParticipants = currentParticipant.IsAdmin && conversation.IsGroup
        };
    }

    private string GetDirectMessageTitle(MessageConversation conversation, Guid currentUserId)
    {
        var otherParticipant = conversation.Participants
            .FirstOrDefault(p => p.UserId != currentUserId && !p.HasLeft);
        return otherParticipant?.User?.DisplayName ?? "Unknown User";
    }
}
