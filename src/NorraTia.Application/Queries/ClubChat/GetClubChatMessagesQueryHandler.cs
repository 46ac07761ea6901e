/*
 * Returns one page of an organization's club chat messages, newest first, and only to a requester
 * whose membership there is not soft-deleted; anyone else gets a failure result rather than an
 * exception. Deleted messages are filtered out, an optional time cursor narrows the page to older
 * messages, and one extra row is fetched to tell whether anything older remains.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.ClubChat;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.ClubChat;

public class GetClubChatMessagesQueryHandler : IQueryHandler<GetClubChatMessagesQuery, Result<GetClubChatMessagesResult>>
{
    private readonly IApplicationDbContext _context;

    public GetClubChatMessagesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<GetClubChatMessagesResult>> HandleAsync(GetClubChatMessagesQuery query, CancellationToken cancellationToken)
    {
        var isMember = await _context.OrganizationMemberships
            .AnyAsync(om => om.OrganizationId == query.OrganizationId && om.UserId == query.RequestingUserId && om.DeletedAt == null, cancellationToken);
        if (!isMember)
            return Result<GetClubChatMessagesResult>.Failure("You are not a member of this organization.");

        var queryable = _context.ClubChatMessages
            .Where(m => m.OrganizationId == query.OrganizationId && m.DeletedAt == null);

        if (query.OlderThan.HasValue)
        {
            // The comparison is strict, so passing the oldest SentAt from the previous page
            // excludes that message instead of repeating it.
            queryable = queryable.Where(m => m.SentAt < query.OlderThan.Value);
        }

        // Asks for one row more than the page; with PageSize 20, getting 21 rows means older
        // messages exist, and only the first 20 are returned.
        var messagesPage = await queryable
            .OrderByDescending(m => m.SentAt)
            .Take(query.PageSize + 1)
            .Select(m => new ClubChatMessageDto
            {
                Id = m.Id,
                UserId = m.UserId,
                UserDisplayName = _context.UserProfiles.Where(up => up.UserId == m.UserId).Select(up => up.DisplayName).FirstOrDefault() ?? "Member",
                MessageText = m.MessageText,
                SentAt = m.SentAt,
                EditedAt = m.EditedAt,
                IsOwnMessage = m.UserId == query.RequestingUserId
            })
            .ToListAsync(cancellationToken);

        var hasOlder = messagesPage.Count > query.PageSize;
        
        return Result<GetClubChatMessagesResult>.Success(new GetClubChatMessagesResult
        {
            Messages = messagesPage.Take(query.PageSize).ToList(),
            HasOlderMessages = hasOlder
        });
    }
}
