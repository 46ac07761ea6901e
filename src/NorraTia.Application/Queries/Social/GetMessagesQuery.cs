/*
 * Returns a conversation's messages to one of its participants, first checking through the
 * database context that the user is still an active participant, then reading and shaping the
 * messages in one query.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Query to get messages in a private conversation
/// </summary>
public class GetMessagesQuery : IQuery<List<MessageDto>>
{
    public Guid ConversationId { get; set; }
    /// <summary>
    /// The caller being checked; it does not filter which messages come back.
    /// </summary>
    public Guid UserId { get; set; }
}

/// <summary>
/// Handler for GetMessagesQuery
/// </summary>
public class GetMessagesQueryHandler : IQueryHandler<GetMessagesQuery, List<MessageDto>>
{
    private readonly IApplicationDbContext _context;

    public GetMessagesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<MessageDto>> HandleAsync(
        GetMessagesQuery query,
        CancellationToken cancellationToken = default)
    {
        // Only a participant who has not left may read the conversation's messages.
        var isParticipant = await _context.ConversationParticipants
            .AnyAsync(p => p.ConversationId == query.ConversationId && p.UserId == query.UserId && !p.HasLeft, cancellationToken);

        if (!isParticipant)
        {
            // Thrown before any message is read, so a user who left or never joined gets nothing.
            throw new UnauthorizedAccessException("You are not a participant in this conversation");
        }

        // Oldest first; messages the sender deleted are hidden from every participant, and a null
        // sender name becomes "Unknown".
        return await _context.PrivateMessages
            .Where(m => m.ConversationId == query.ConversationId && !m.IsDeletedBySender)
            .OrderBy(m => m.SentAt)
            .Select(m => new MessageDto
            {
                Id = m.Id,
                SenderId = m.SenderId,
                SenderName = m.Sender.UserName ?? "Unknown",
                Content = m.Content,
                SentAt = m.SentAt,
                IsRead = m.IsRead
            })
            .ToListAsync(cancellationToken);
    }
}
