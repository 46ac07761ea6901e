/*
 * Lists the conversations a user still takes part in, most recent activity first, as DTOs ready
 * for display. The handler first collects conversation ids from the user's participant rows that
 * have not left. It returns an empty list when there are none. Otherwise it loads the matching
 * conversations that are not soft-deleted, together with their participants and users. Each
 * conversation is then mapped to a DTO whose name and avatar come either from the group's own
 * fields or from another active participant.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Query to get user's conversations
/// </summary>
public class GetConversationsQuery : IQuery<List<ConversationDto>>
{
    public Guid UserId { get; set; }
}

/// <summary>
/// Handler for GetConversationsQuery
/// </summary>
public class GetConversationsQueryHandler : IQueryHandler<GetConversationsQuery, List<ConversationDto>>
{
    private readonly IApplicationDbContext _context;

    public GetConversationsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<ConversationDto>> HandleAsync(GetConversationsQuery query, CancellationToken cancellationToken = default)
    {
        // Get conversation IDs where user is an active participant
        var conversationIds = await _context.ConversationParticipants
            .Where(cp => cp.UserId == query.UserId && !cp.HasLeft)
            .Select(cp => cp.ConversationId)
            .ToListAsync(cancellationToken);

        // Returning early skips the second query when the user belongs to no active conversation.
        if (conversationIds.Count == 0)
        {
            return new List<ConversationDto>();
        }

        // Get conversations with participants
        var conversations = await _context.MessageConversations
            .Include(c => c.Participants)
            .ThenInclude(p => p.User)
            .Where(c => conversationIds.Contains(c.Id) && c.DeletedAt == null)
            .OrderByDescending(c => c.LastMessageAt ?? c.CreatedAt)
            .ToListAsync(cancellationToken);

        // Map to DTOs
        var result = new List<ConversationDto>();
        foreach (var conversation in conversations)
        {
            var currentUserParticipant = conversation.Participants.FirstOrDefault(p => p.UserId == query.UserId);
            // Skips a conversation whose loaded participants do not include the user, because
            // UnreadCount below is read from that row.
            if (currentUserParticipant == null) continue;

            // For 1:1 conversations, get the other participant's info
            var otherParticipant = conversation.Participants.FirstOrDefault(p => p.UserId != query.UserId && !p.HasLeft);
            // Examples: a group with a null Title shows "Group Conversation"; a 1:1 chat falls
            // back from the other user's DisplayName to UserName, then to "Unknown User" when no
            // other active participant remains.
            var displayName = conversation.IsGroup
                ? conversation.Title ?? "Group Conversation"
                : otherParticipant?.User?.DisplayName ?? otherParticipant?.User?.UserName ?? "Unknown User";

            var avatarUrl = conversation.IsGroup
                ? conversation.GroupAvatarUrl
                : otherParticipant?.User?.ProfileImageUrl;

            // OtherUserId is filled for groups too, with the first other active participant found.
            // A conversation with no messages reports CreatedAt as LastMessageAt, matching the
            // sort key above.
            result.Add(new ConversationDto
            {
                Id = conversation.Id,
                DisplayName = displayName,
                OtherUserId = otherParticipant?.UserId,
                AvatarUrl = avatarUrl,
                LastMessage = conversation.LastMessagePreview ?? string.Empty,
                LastMessageAt = conversation.LastMessageAt ?? conversation.CreatedAt,
                UnreadCount = currentUserParticipant.UnreadCount,
                IsOnline = false
            });
        }

        return result;
    }
}
