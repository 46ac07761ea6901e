/*
 * Computes summary statistics over an organization's non-deleted wishlist items, optionally
 * narrowed to one wishlist. The filtered items are loaded into memory once with ToListAsync. Every
 * count, sum, average and top-ten list after that runs as LINQ to Objects over that list, with no
 * further database calls. The handler returns a success result in every case, including when no
 * items match.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to get wishlist analytics for the organization.
/// </summary>
public class GetWishlistAnalyticsQuery : IQuery<Result<WishlistAnalyticsDto>>
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// When null, the statistics cover every wishlist in the organization. When set, they cover
    /// only that wishlist's items.
    /// </summary>
    public Guid? WishlistId { get; set; }
}

/// <summary>
/// Handler for getting wishlist analytics.
/// </summary>
public class GetWishlistAnalyticsQueryHandler : IQueryHandler<GetWishlistAnalyticsQuery, Result<WishlistAnalyticsDto>>
{
    private readonly IApplicationDbContext _context;

    public GetWishlistAnalyticsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<WishlistAnalyticsDto>> HandleAsync(
        GetWishlistAnalyticsQuery request,
        CancellationToken cancellationToken)
    {
        var query = _context.WishlistItems
            .Where(w => w.OrganizationId == request.OrganizationId && w.DeletedAt == null);

        // The extra Where is added to the same IQueryable before it runs, so the wishlist filter
        // is still applied in the database.
        if (request.WishlistId.HasValue)
        {
            query = query.Where(w => w.WishlistId == request.WishlistId.Value);
        }

        var items = await query.ToListAsync(cancellationToken);

        var totalItems = items.Count;
        var wantedCount = items.Count(w => w.Status == WishlistStatus.Wanted);
        var foundCount = items.Count(w => w.Status == WishlistStatus.Found);
        var purchasedCount = items.Count(w => w.Status == WishlistStatus.Purchased);

        // Items without an estimated price are skipped rather than counted as zero. An empty set
        // sums to 0.
        var totalValue = items.Where(w => w.EstimatedPrice.HasValue).Sum(w => w.EstimatedPrice!.Value);
        // This is the percentage of items purchased. For example, 3 purchased out of 8 gives 3m/8
        // = 0.375, times 100 = 37.5. The decimal cast avoids integer division, which would give 0.
        // The guard avoids dividing by zero when there are no items.
        var completionRate = totalItems > 0 ? (decimal)purchasedCount / totalItems * 100 : 0;
        // DefaultIfEmpty(0) stops Average from throwing when no item has a price, so that case
        // gives 0. Unpriced items are left out, so prices 10 and 30 plus one unpriced item average
        // 20, not about 13.3.
        var avgPrice = items.Where(w => w.EstimatedPrice.HasValue).Select(w => w.EstimatedPrice!.Value).DefaultIfEmpty(0).Average();

        // Takes up to ten high-priority items with any status other than Purchased, newest first.
        var highPriority = items
            .Where(w => w.Priority == WishlistPriority.High && w.Status != WishlistStatus.Purchased)
            .OrderByDescending(w => w.CreatedAt)
            .Take(10)
            .Select(w => new WishlistItemDto
            {
                Id = w.Id,
                PublicId = w.PublicId,
                OrganizationId = w.OrganizationId,
                WishlistId = w.WishlistId,
                Name = w.Name,
                Manufacturer = w.Manufacturer,
                ModelNumber = w.ModelNumber,
                Scale = w.Scale,
                EstimatedPrice = w.EstimatedPrice,
                Priority = w.Priority,
                Status = w.Status,
                PhotoUrl = w.PhotoUrl,
                ExternalLink = w.ExternalLink,
                IsShared = w.IsShared,
                ClaimedBy = w.ClaimedBy,
                ClaimedAt = w.ClaimedAt,
                CreatedAt = w.CreatedAt,
                UpdatedAt = w.UpdatedAt
            })
            .ToList();

        // Takes the ten newest items regardless of status or priority, so this list can overlap
        // the high-priority list.
        var recent = items
            .OrderByDescending(w => w.CreatedAt)
            .Take(10)
            .Select(w => new WishlistItemDto
            {
                Id = w.Id,
                PublicId = w.PublicId,
                OrganizationId = w.OrganizationId,
                WishlistId = w.WishlistId,
                Name = w.Name,
                Manufacturer = w.Manufacturer,
                ModelNumber = w.ModelNumber,
                Scale = w.Scale,
                EstimatedPrice = w.EstimatedPrice,
                Priority = w.Priority,
                Status = w.Status,
                PhotoUrl = w.PhotoUrl,
                ExternalLink = w.ExternalLink,
                IsShared = w.IsShared,
                ClaimedBy = w.ClaimedBy,
                ClaimedAt = w.ClaimedAt,
                CreatedAt = w.CreatedAt,
                UpdatedAt = w.UpdatedAt
            })
            .ToList();

        return Result<WishlistAnalyticsDto>.Success(new WishlistAnalyticsDto
        {
            OrganizationId = request.OrganizationId,
            TotalItems = totalItems,
            WantedCount = wantedCount,
            FoundCount = foundCount,
            PurchasedCount = purchasedCount,
            TotalEstimatedValue = totalValue,
            CompletionRate = completionRate,
            AverageItemPrice = avgPrice,
            HighPriorityItems = highPriority,
            RecentlyAddedItems = recent
        });
    }
}
