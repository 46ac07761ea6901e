/*
 * Serves one wishlist item to outside viewers through a share slug. The handler first requires a
 * public wishlist with that slug. It then loads the item with its prices, but only if the item
 * belongs to that wishlist. It builds a detail DTO whose lowest, highest, best-price and discount
 * figures are all computed in memory from those prices.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Both values are needed: the slug selects the public wishlist, and the id must name an item
/// within it.
/// </summary>
public class GetPublicWishlistItemQuery : IQuery<Result<WishlistItemDetailDto>>
{
    public string ShareSlug { get; set; } = string.Empty;
    public Guid WishlistItemId { get; set; }
}

/// <summary>
/// Handler for GetPublicWishlistItemQuery
/// </summary>
public class GetPublicWishlistItemQueryHandler : IQueryHandler<GetPublicWishlistItemQuery, Result<WishlistItemDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPublicWishlistItemQueryHandler> _logger;

    public GetPublicWishlistItemQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPublicWishlistItemQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Executes GetPublicWishlistItemQuery
    /// </summary>
    public async Task<Result<WishlistItemDetailDto>> HandleAsync(
        GetPublicWishlistItemQuery query,
        CancellationToken cancellationToken = default)
    {
        // Verify wishlist is shared and public
        var wishlist = await _context.Wishlists
            .FirstOrDefaultAsync(w => w.ShareSlug == query.ShareSlug && w.IsPublic, cancellationToken);

        // A private wishlist and an unknown slug give the same failure, so callers cannot tell
        // them apart.
        if (wishlist == null)
        {
            return Result<WishlistItemDetailDto>.Failure("Public wishlist not found");
        }

        // Get wishlist item
        var item = await _context.WishlistItems
            .AsNoTracking()
            .Include(i => i.Prices)
            .FirstOrDefaultAsync(i => i.Id == query.WishlistItemId && i.WishlistId == wishlist.Id, cancellationToken);

        if (item == null)
        {
            return Result<WishlistItemDetailDto>.Failure("Wishlist item not found in public wishlist");
        }

        // With no prices the list is empty. Discount is measured against EstimatedPrice: 80 against
        // 100 gives 20.00; a price at or above it, or no EstimatedPrice, gives null.
        var itemDto = new WishlistItemDetailDto
        {
            Id = item.Id,
            WishlistId = item.WishlistId,
            ExternalLink = item.ExternalLink,
            Name = item.Name,
            Manufacturer = item.Manufacturer,
            PhotoUrl = item.PhotoUrl,
            EstimatedPrice = item.EstimatedPrice,
            LowestPrice = item.Prices.Min(p => (decimal?)p.Price),
            HighestPrice = item.Prices.Max(p => (decimal?)p.Price),
            Notes = item.Notes,
            PriceHistory = item.Prices.Select(p => new WishlistItemPriceDto
            {
                Id = p.Id,
                Price = p.Price,
                Source = p.Source,
                Url = p.Url,
                IsBestPrice = p.Price == item.Prices.Min(pr => pr.Price),
                DiscountPercent = item.EstimatedPrice.HasValue && p.Price < item.EstimatedPrice.Value 
                    ? Math.Round((1 - p.Price / item.EstimatedPrice.Value) * 100, 2) 
                    : null
            }).ToList()
        };

        // LowestPrice and HighestPrice cast to decimal?, so an empty price list gives null instead
        // of throwing. IsBestPrice flags every price tied at the minimum.
        return Result<WishlistItemDetailDto>.Success(itemDto);
    }
}
