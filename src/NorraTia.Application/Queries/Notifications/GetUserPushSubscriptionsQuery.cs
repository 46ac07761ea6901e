/*
 * Lists a user's active push subscriptions, most recently used first, as DTOs projected inside the
 * database query so only the mapped columns are read. A user with no active subscriptions gets an
 * empty list, and with no try/catch here any database error reaches the caller as an exception.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Notifications;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Notifications;

public class GetUserPushSubscriptionsQuery : IQuery<List<PushSubscriptionDto>>
{
    public Guid UserId { get; set; }

    public GetUserPushSubscriptionsQuery(Guid userId)
    {
        UserId = userId;
    }
}

public class GetUserPushSubscriptionsQueryHandler : IQueryHandler<GetUserPushSubscriptionsQuery, List<PushSubscriptionDto>>
{
    private readonly IApplicationDbContext _context;

    public GetUserPushSubscriptionsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<PushSubscriptionDto>> HandleAsync(
        GetUserPushSubscriptionsQuery query,
        CancellationToken cancellationToken)
    {
        // Inactive subscriptions are filtered out here, so IsActive is true in every returned DTO.
        return await _context.PushSubscriptions
            .Where(ps => ps.UserId == query.UserId && ps.IsActive)
            .OrderByDescending(ps => ps.LastUsedAt)
            .Select(ps => new PushSubscriptionDto
            {
                Id = ps.Id,
                UserId = ps.UserId,
                Endpoint = ps.Endpoint,
                DeviceType = ps.DeviceType,
                BrowserName = ps.BrowserName,
                LastUsedAt = ps.LastUsedAt,
                IsActive = ps.IsActive,
                CreatedAt = ps.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
