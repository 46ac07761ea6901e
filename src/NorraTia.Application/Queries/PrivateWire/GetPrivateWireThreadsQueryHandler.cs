/*
 * Builds the requesting user's conversation list from private wires. All of the user's non-deleted
 * wires are loaded into memory. They are grouped by the other participant, reduced to the latest
 * wire and an unread count, then sorted and paged in memory. Only then are the profiles of the
 * users on that page fetched in one query. Presence is looked up per thread through an optional
 * service resolved once at construction.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace NorraTia.Application.Queries.PrivateWire;

public class GetPrivateWireThreadsQueryHandler : IQueryHandler<GetPrivateWireThreadsQuery, List<PrivateWireThreadDto>>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Null when the container has no IPresenceService registration; every presence check below
    /// tests for that.
    /// </summary>
    private readonly IPresenceService? _presenceService;

    public GetPrivateWireThreadsQueryHandler(
        IApplicationDbContext context,
        IServiceProvider serviceProvider)
    {
        _context = context;
        // Presence is optional: where no presence service is registered every user reads as
        // offline with no last-seen time.
        _presenceService = serviceProvider.GetService<IPresenceService>();
    }

    /// <summary>
    /// One thread per other user the requesting user exchanged wires with (deleted wires left out),
    /// most recent wire first, paged.
    /// </summary>
    public async Task<List<PrivateWireThreadDto>> HandleAsync(
        GetPrivateWireThreadsQuery query,
        CancellationToken cancellationToken = default)
    {
        // No limit is applied here because grouping and paging happen in memory afterwards, so the
        // rows read grow with the user's whole wire history.
        var wires = await _context.PrivateWires
            .Where(w => w.DeletedAt == null && (w.FromUserId == query.UserId || w.ToUserId == query.UserId))
            .Select(w => new { w.FromUserId, w.ToUserId, w.Content, w.CreatedAt, w.IsRead })
            .ToListAsync(cancellationToken);

        // The group key is the other participant: ToUserId for a wire the user sent, FromUserId
        // otherwise. A wire to oneself groups under the user's own id. UnreadCount counts only
        // unread wires addressed to the user, not the user's own unread outgoing ones. Paging
        // example: PageNumber 2 with PageSize 10 skips 10 threads. PageNumber 0 gives a negative
        // Skip, which LINQ to Objects treats as skipping nothing.
        var threads = wires
            .GroupBy(w => w.FromUserId == query.UserId ? w.ToUserId : w.FromUserId)
            .Select(g => new
            {
                OtherUserId = g.Key,
                Last = g.OrderByDescending(w => w.CreatedAt).First(),
                UnreadCount = g.Count(w => w.ToUserId == query.UserId && !w.IsRead)
            })
            .OrderByDescending(t => t.Last.CreatedAt)
            .Skip((query.PageNumber - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToList();

        // One query for the users of the current page only, keyed by id for lookup in the loop.
        var otherIds = threads.Select(t => t.OtherUserId).ToList();
        var users = await _context.Users
            .Where(u => otherIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, cancellationToken);

        var result = new List<PrivateWireThreadDto>();
        foreach (var thread in threads)
        {
            // A missing user row leaves user null, so the thread is still returned with empty
            // names and no avatar. DisplayName falls back to UserName, then to an empty string.
            users.TryGetValue(thread.OtherUserId, out var user);
            // With a presence service, two awaited calls are made per thread, one after another.
            result.Add(new PrivateWireThreadDto
            {
                OtherUserId = thread.OtherUserId,
                OtherUserDisplayName = user?.DisplayName ?? user?.UserName ?? string.Empty,
                OtherUserName = user?.UserName ?? string.Empty,
                OtherUserAvatarUrl = user?.ProfilePictureUrl,
                LastWireAt = thread.Last.CreatedAt,
                LastWirePreview = thread.Last.Content,
                LastWireIsOwn = thread.Last.FromUserId == query.UserId,
                UnreadCount = thread.UnreadCount,
                IsOnline = _presenceService != null && await _presenceService.IsUserOnlineAsync(thread.OtherUserId),
                LastSeen = _presenceService == null ? null : await _presenceService.GetLastSeenAsync(thread.OtherUserId)
            });
        }

        return result;
    }
}
