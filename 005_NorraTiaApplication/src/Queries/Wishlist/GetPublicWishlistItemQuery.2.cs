using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to get a public wishlist item
/// </summary>
public class GetPublicWishlistItemQuery : IQuery<Result<WishlistItemDetailDto>>
{
    /// <summary>
    /// Matched exactly against the wishlist's share slug; the list must also be marked public, or
    /// the query reports it as not found.
    /// </summary>
    public string ShareSlug { get; set; } = string.Empty;
    /// <summary>
    /// Must belong to the wishlist found by ShareSlug; an item from any other list is reported as
    /// not found.
    /// </summary>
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

        // A private list and a missing slug give the same failure, so a caller cannot tell whether
        // a private list exists.
        if (wishlist == null)
        {
            return Result<WishlistItemDetailDto>.Failure("Public wishlist not found");
        }

        // Get wishlist item
        var item = await _context.WishlistItems
            .AsNoTracking()
            .Include(i => i.Prices)
                .ThenInclude(p => p.Site)
            .FirstOrDefaultAsync(i => i.Id == query.WishlistItemId && i.WishlistId == wishlist.Id, cancellationToken);

        // Scoping the lookup by WishlistId keeps an item id from another list from being read
        // through this share link.
        if (item == null)
        {
            return Result<WishlistItemDetailDto>.Failure("Wishlist item not found in public wishlist");
        }

        // With no prices the list is empty. Discount is measured against CurrentPrice: 80 against
        // 100 gives 20.00; a price at or above it, or no CurrentPrice, gives null.
        var itemDto = new WishlistItemDetailDto
        {
            Id = item.Id,
            WishlistId = item.WishlistId,
            ProductId = item.ProductId,
            ProductUrl = item.ProductUrl,
            ProductName = item.ProductName,
            Brand = item.Brand,
            ProductImageUrl = item.ProductImageUrl,
            CurrentPrice = item.CurrentPrice,
            Currency = item.Currency,
            PriceHistory = item.PriceHistory,
            LastPriceCheck = item.LastPriceCheck,
            LowestPrice = item.LowestPrice,
            HighestPrice = item.HighestPrice,
            LowestPriceDate = item.LowestPriceDate,
            HighestPriceDate = item.HighestPriceDate,
            StockStatus = item.StockStatus,
            LastStockCheck = item.LastStockCheck,
            Notes = item.Notes,
            Prices = item.Prices.Select(p => new WishlistItemPriceDto
            {
                Id = p.Id,
                Price = p.Price,
                Currency = p.Currency,
                SiteId = p.SiteId,
                SiteName = p.Site.Identifier,
                SiteImageUrl = p.Site.Identifier,
                StockStatus = p.StockStatus,
                PageUrl = p.ProductUrl,
                IsAvailable = p.StockStatus == "InStock",
                IsBestPrice = p.Price == item.Prices.Min(pr => pr.Price),
                DiscountPercent = item.CurrentPrice.HasValue && p.Price < item.CurrentPrice.Value 
                    ? Math.Round((1 - p.Price / item.CurrentPrice.Value) * 100, 2) 
                    : null
            }).ToList()
        };

        return Result<WishlistItemDetailDto>.Success(itemDto);
    }
}
