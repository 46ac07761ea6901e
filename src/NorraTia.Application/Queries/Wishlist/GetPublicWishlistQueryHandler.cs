/*
 * Looks up a shared wishlist by its share slug for anonymous viewers and builds a read-only
 * summary with its items. The wishlist row is read first with tenant filters bypassed, and its
 * flags then decide how the items are loaded, trimmed and totalled. Every outcome, including a
 * missing list or a thrown exception, comes back as a Result instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Handler for getting a public wishlist by share slug
/// </summary>
public class GetPublicWishlistQueryHandler : IQueryHandler<GetPublicWishlistQuery, Result<PublicWishlistDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPublicWishlistQueryHandler> _logger;

    public GetPublicWishlistQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPublicWishlistQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Two database reads run in order: the wishlist first, then its items. The item query depends
    /// on the wishlist's Id and its ShowPrices flag, so it cannot run before the first read.
    /// </summary>
    public async Task<Result<PublicWishlistDto>> HandleAsync(
        GetPublicWishlistQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Looking for public wishlist with ShareSlug: {ShareSlug}", query.ShareSlug);

            // Find the wishlist (use IgnoreQueryFilters to bypass tenant filter for public access)
            var wishlist = await _context.Wishlists
                .IgnoreQueryFilters()
                .Where(w => w.ShareSlug == query.ShareSlug && w.IsPublic && w.DeletedAt == null)
                .Select(w => new
                {
                    w.Id,
                    w.Name,
                    w.Description,
                    w.ShareSlug,
                    w.AllowClaiming,
                    w.ShowPrices,
                    w.ShowPurchased
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Null means no row had this slug while also being public and not soft-deleted. All
            // three cases return the same failure text, so callers cannot tell them apart.
            if (wishlist == null)
            {
                _logger.LogWarning("Public wishlist not found for ShareSlug: {ShareSlug}", query.ShareSlug);
                return Result<PublicWishlistDto>.Failure("Wishlist not found or not publicly shared");
            }

            _logger.LogInformation("Found wishlist {WishlistId}: {Name}", wishlist.Id, wishlist.Name);

            // Get the items for this wishlist (use IgnoreQueryFilters to bypass tenant filter)
            var itemsQuery = await _context.WishlistItems
                .IgnoreQueryFilters()
                .Where(i => i.WishlistId == wishlist.Id && i.DeletedAt == null)
                .OrderByDescending(i => i.Priority)
                .ThenBy(i => i.Status)
                .ThenBy(i => i.Name)
                .Select(i => new PublicWishlistItemDto
                {
                    Id = i.Id,
                    Name = i.Name,
                    Description = i.Description,
                    Manufacturer = i.Manufacturer,
                    ModelNumber = i.ModelNumber,
                    Scale = i.Scale,
                    EstimatedPrice = wishlist.ShowPrices ? i.EstimatedPrice : null,
                    Priority = i.Priority,
                    Status = i.Status,
                    PhotoUrl = i.PhotoUrl,
                    ExternalLink = i.ExternalLink,
                    IsClaimed = i.ClaimedBy != null || !string.IsNullOrEmpty(i.ClaimerName),
                    CreatedAt = i.CreatedAt,
                    CachedImageUrl = i.CachedImageUrl
                })
                .ToListAsync(cancellationToken);

            // Filter purchased items if wishlist doesn't show them
            if (!wishlist.ShowPurchased)
            {
                // Purchased items are removed in memory after the database query. LINQ Where keeps
                // the priority, status and name order. Every count below comes from this trimmed
                // list, so PurchasedCount is 0 whenever ShowPurchased is false.
                itemsQuery = itemsQuery.Where(i => i.Status != WishlistStatus.Purchased).ToList();
            }

            _logger.LogInformation("Loaded {ItemCount} items for wishlist {WishlistId}", itemsQuery.Count, wishlist.Id);

            // TotalValue adds up the trimmed items, with a missing price counting as 0. With
            // ShowPrices on and prices 20, null and 15, TotalValue is 35. With ShowPrices off, the
            // projection already set every EstimatedPrice to null, and TotalValue is null too.
            var result = new PublicWishlistDto
            {
                Id = wishlist.Id,
                Name = wishlist.Name,
                Description = wishlist.Description,
                ShareSlug = wishlist.ShareSlug ?? string.Empty,
                AllowClaiming = wishlist.AllowClaiming,
                ShowPrices = wishlist.ShowPrices,
                ShowPurchased = wishlist.ShowPurchased,
                ItemCount = itemsQuery.Count,
                WantedCount = itemsQuery.Count(i => i.Status == WishlistStatus.Wanted),
                PurchasedCount = itemsQuery.Count(i => i.Status == WishlistStatus.Purchased),
                TotalValue = wishlist.ShowPrices ? itemsQuery.Sum(i => i.EstimatedPrice ?? 0) : null,
                Items = itemsQuery
            };

            return Result<PublicWishlistDto>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting public wishlist by slug {ShareSlug}", query.ShareSlug);
            // Any exception, cancellation included, becomes a failed Result whose text ends with
            // the exception message.
            return Result<PublicWishlistDto>.Failure("Failed to retrieve wishlist: " + ex.Message);
        }
    }
}
