/*
 * Loads one wishlist item with its price records and returns it as a detail DTO with price
 * statistics. The item is matched on id and organization together. An id from another organization
 * is therefore reported the same way as a missing or soft-deleted item. Prices are loaded eagerly
 * with Include, then filtered for soft deletion and summarized in memory.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Handler for getting a single wishlist item.
/// </summary>
public class GetWishlistItemQueryHandler : IQueryHandler<GetWishlistItemQuery, Result<WishlistItemDetailDto>>
{
    private readonly IApplicationDbContext _context;

    public GetWishlistItemQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<WishlistItemDetailDto>> HandleAsync(
        GetWishlistItemQuery request,
        CancellationToken cancellationToken)
    {
        // Include loads all price rows for the item, including soft-deleted ones. Those are
        // dropped in the in-memory filter below, not in this query.
        var item = await _context.WishlistItems
            .Include(w => w.Prices)
            .FirstOrDefaultAsync(w => w.Id == request.Id && w.OrganizationId == request.OrganizationId && w.DeletedAt == null, cancellationToken);

        if (item == null)
        {
            // This returns a failed result rather than null or an exception. The message is the
            // same whether the item is missing, deleted or belongs to another organization.
            return Result<WishlistItemDetailDto>.Failure("Wishlist item not found");
        }

        // Orders prices newest observation first, and PriceHistory keeps this order.
        var priceHistory = item.Prices
            .Where(p => !p.DeletedAt.HasValue)
            .OrderByDescending(p => p.ObservedAt)
            .ToList();

        // The Any guards matter because Min, Max and Average throw on an empty sequence. With no
        // live prices, all three statistics stay null. For example, prices 40, 50 and 60 give a
        // lowest of 40, a highest of 60 and an average of 50.
        var lowestPrice = priceHistory.Any() ? priceHistory.Min(p => p.Price) : (decimal?)null;
        var highestPrice = priceHistory.Any() ? priceHistory.Max(p => p.Price) : (decimal?)null;
        var averagePrice = priceHistory.Any() ? priceHistory.Average(p => p.Price) : (decimal?)null;

        return Result<WishlistItemDetailDto>.Success(new WishlistItemDetailDto
        {
            Id = item.Id,
            PublicId = item.PublicId,
            OrganizationId = item.OrganizationId,
            WishlistId = item.WishlistId,
            Name = item.Name,
            Description = item.Description,
            Manufacturer = item.Manufacturer,
            ModelNumber = item.ModelNumber,
            Scale = item.Scale,
            EstimatedPrice = item.EstimatedPrice,
            Priority = item.Priority,
            Status = item.Status,
            Notes = item.Notes,
            PhotoUrl = item.PhotoUrl,
            ExternalLink = item.ExternalLink,
            IsShared = item.IsShared,
            ClaimedBy = item.ClaimedBy,
            ClaimedAt = item.ClaimedAt,
            CollectionItemId = item.CollectionItemId,
            CreatedAt = item.CreatedAt,
            UpdatedAt = item.UpdatedAt,
            PriceHistory = priceHistory.Select(p => new WishlistItemPriceDto
            {
                Id = p.Id,
                WishlistItemId = p.WishlistItemId,
                Price = p.Price,
                Source = p.Source,
                Url = p.Url,
                Notes = p.Notes,
                ObservedAt = p.ObservedAt,
                CreatedAt = p.CreatedAt
            }).ToList(),
            LowestPrice = lowestPrice,
            HighestPrice = highestPrice,
            AveragePrice = averagePrice
        });
    }
}
