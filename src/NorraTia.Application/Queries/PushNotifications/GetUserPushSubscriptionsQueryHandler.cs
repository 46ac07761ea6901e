/*
 * Reads one user's push subscriptions, optionally only the active ones, and returns them as DTOs
 * inside a result flagged successful. Filtering is built up on a query first, so ordering and
 * projection run in a single database call.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Notifications;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.PushNotifications;

public class GetUserPushSubscriptionsQueryHandler : IQueryHandler<GetUserPushSubscriptionsQuery, GetUserPushSubscriptionsResult>
{
    private readonly IApplicationDbContext _context;

    public GetUserPushSubscriptionsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// A subscription that has never been used sorts by CreatedAt, so one created yesterday and
    /// never used comes after one last used today.
    /// </summary>
    public async Task<GetUserPushSubscriptionsResult> HandleAsync(
        GetUserPushSubscriptionsQuery query,
        CancellationToken cancellationToken = default)
    {
        // Build base query
        var subscriptionsQuery = _context.PushSubscriptions
            .Where(s => s.UserId == query.UserId);

        // Filter by active status if requested
        if (query.OnlyActive)
        {
            // When OnlyActive is false, inactive subscriptions are returned alongside active ones.
            subscriptionsQuery = subscriptionsQuery.Where(s => s.IsActive);
        }

        // Project to DTOs
        var subscriptions = await subscriptionsQuery
            .OrderByDescending(s => s.LastUsedAt ?? s.CreatedAt)
            .Select(s => new PushSubscriptionDto
            {
                Id = s.Id,
                UserId = s.UserId,
                Endpoint = s.Endpoint,
                DeviceType = s.DeviceType,
                BrowserName = s.BrowserName,
                ExpiresAt = s.ExpiresAt,
                IsActive = s.IsActive,
                LastUsedAt = s.LastUsedAt,
                CreatedAt = s.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // Success is set on every path, and a user with no subscriptions gets an empty list rather
        // than an error.
        return new GetUserPushSubscriptionsResult
        {
            Success = true,
            Subscriptions = subscriptions
        };
    }
}
