/*
 * Finds marketplace listings that may satisfy one wishlist item and ranks them. It loads the item
 * within the requesting organization, then loads every active, undeleted listing from other
 * organizations with its rolling stock and seller. Each listing is scored in memory on
 * manufacturer, model number, scale and title keywords. A listing scoring above zero gets a
 * quality band, a price difference against the item's estimate and a photo from a separate query
 * per listing. The matches are then sorted and cut to the requested count.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

public class FindMarketplaceMatchesQueryHandler
    : IQueryHandler<FindMarketplaceMatchesQuery, Result<MarketplaceMatchResultDto>>
{
    private readonly IApplicationDbContext _context;

    public FindMarketplaceMatchesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns a failure only when the wishlist item is missing, deleted or owned by another
    /// organization; otherwise it succeeds, possibly with an empty match list.
    /// </summary>
    public async Task<Result<MarketplaceMatchResultDto>> HandleAsync(
        FindMarketplaceMatchesQuery request, CancellationToken cancellationToken)
    {
        // Get the wishlist item
        var wishlistItem = await _context.WishlistItems
            .FirstOrDefaultAsync(w =>
                w.Id == request.WishlistItemId &&
                w.OrganizationId == request.OrganizationId &&
                w.DeletedAt == null, cancellationToken);

        if (wishlistItem == null)
            return Result<MarketplaceMatchResultDto>.Failure("Wishlist item not found");

        var result = new MarketplaceMatchResultDto
        {
            WishlistItemId = wishlistItem.Id,
            WishlistItemName = wishlistItem.Name,
            EstimatedPrice = wishlistItem.EstimatedPrice,
            Matches = new List<MarketplaceMatchDto>()
        };

        // Query all active marketplace listings (exclude own org's listings)
        var listings = await _context.MarketplaceListings
            .Include(l => l.RollingStock)
            .Include(l => l.Seller)
            .Where(l =>
                l.DeletedAt == null &&
                (int)l.Status == (int)ListingStatus.Active &&
                l.OrganizationId != request.OrganizationId)
            .ToListAsync(cancellationToken);

        // Score each listing against the wishlist item
        var scoredMatches = new List<(MarketplaceMatchDto Match, int Score)>();

        foreach (var listing in listings)
        {
            // Score can reach 120: 40 for manufacturer, 40 for model number, 15 for scale and at
            // most 25 from title keywords.
            var score = 0;
            var quality = "Low";

            // Manufacturer match (+40)
            if (!string.IsNullOrWhiteSpace(wishlistItem.Manufacturer))
            {
                // A listing without rolling stock or without a manufacturer adds nothing here
                // rather than failing; the same null-conditional guard covers model number and
                // scale.
                if (!string.IsNullOrWhiteSpace(listing.RollingStock?.Manufacturer))
                {
                    if (listing.RollingStock.Manufacturer.Equals(
                        wishlistItem.Manufacturer, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 40;
                    }
                    else if (listing.RollingStock.Manufacturer.Contains(
                        wishlistItem.Manufacturer, StringComparison.OrdinalIgnoreCase) ||
                        wishlistItem.Manufacturer.Contains(
                        listing.RollingStock.Manufacturer, StringComparison.OrdinalIgnoreCase))
                    {
                        // A partial match means either value contains the other, ignoring case,
                        // and it earns half the full points.
                        score += 20; // Partial match
                    }
                }
            }

            // Model number match (+40)
            if (!string.IsNullOrWhiteSpace(wishlistItem.ModelNumber))
            {
                if (!string.IsNullOrWhiteSpace(listing.RollingStock?.ModelNumber))
                {
                    if (listing.RollingStock.ModelNumber.Equals(
                        wishlistItem.ModelNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 40;
                    }
                    else if (listing.RollingStock.ModelNumber.Contains(
                        wishlistItem.ModelNumber, StringComparison.OrdinalIgnoreCase) ||
                        wishlistItem.ModelNumber.Contains(
                        listing.RollingStock.ModelNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 20; // Partial match
                    }
                }
            }

            // Scale match (+15)
            if (!string.IsNullOrWhiteSpace(wishlistItem.Scale))
            {
                if (!string.IsNullOrWhiteSpace(listing.RollingStock?.Scale) &&
                    listing.RollingStock.Scale.Equals(
                        wishlistItem.Scale, StringComparison.OrdinalIgnoreCase))
                {
                    score += 15;
                }
            }

            // Title keyword match (+5 per keyword, max 25)
            if (!string.IsNullOrWhiteSpace(wishlistItem.Name))
            {
                // The lowercased name is split on spaces only, and each word is tested as a
                // substring of the title. A repeated word counts twice and a short word can match
                // inside a longer one. Four matching words give 20; five or more are capped at 25.
                var searchWords = wishlistItem.Name.ToLower()
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var titleLower = listing.Title.ToLower();

                var keywordMatches = searchWords.Count(word => titleLower.Contains(word));
                if (keywordMatches > 0)
                {
                    score += Math.Min(keywordMatches * 5, 25);
                }
            }

            // Only include listings with at least some match
            if (score <= 0) continue;

            // Bands by total: manufacturer 40 plus scale 15 gives 55, High; a partial manufacturer
            // 20 plus one keyword 5 gives 25, Medium; a single keyword 5 gives Low.
            if (score >= 80) quality = "Exact";
            else if (score >= 50) quality = "High";
            else if (score >= 25) quality = "Medium";
            else quality = "Low";

            // Asking price is stored in cents, so 12995 becomes 129.95. A positive difference
            // means the listing costs more than the estimate; with no estimate it stays null.
            var price = listing.AskingPriceCents / 100m;
            decimal? priceDiff = null;
            if (wishlistItem.EstimatedPrice.HasValue)
            {
                priceDiff = price - wishlistItem.EstimatedPrice.Value;
            }

            // Get primary photo
            string? photoUrl = null;
            {
                // Photos are matched by the listing's rolling stock id. Primary photos come first
                // because the descending order puts true ahead of false, and among equals the
                // oldest wins.
                var photo = await _context.Photos
                    .Where(p => p.EntityId == listing.RollingStockId && p.DeletedAt == null)
                    .OrderByDescending(p => p.IsPrimary)
                    .ThenBy(p => p.CreatedAt)
                    .FirstOrDefaultAsync(cancellationToken);
                if (photo != null)
                    photoUrl = photo.Url;
            }

            var match = new MarketplaceMatchDto
            {
                ListingId = listing.Id,
                Title = listing.Title,
                Description = listing.Description,
                Price = price,
                Condition = listing.RollingStock?.Condition.ToString(),
                IsNegotiable = listing.PriceNegotiable,
                Manufacturer = listing.RollingStock?.Manufacturer,
                ModelNumber = listing.RollingStock?.ModelNumber,
                Scale = listing.RollingStock?.Scale,
                SellerName = listing.Seller?.DisplayName ?? "Unknown",
                SellerId = listing.SellerId,
                PhotoUrl = photoUrl,
                MatchQuality = quality,
                PriceDifference = priceDiff,
                ListedAt = listing.CreatedAt,
                ExpiresAt = listing.ExpiresAt
            };

            // The score travels with the DTO only for sorting. Ties in score go to the cheaper
            // listing, and Take keeps at most MaxResults, so zero or a negative value returns an
            // empty list.
            scoredMatches.Add((match, score));
        }

        // Sort by score descending, then by price ascending
        result.Matches = scoredMatches
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Match.Price)
            .Select(m => m.Match)
            .Take(request.MaxResults)
            .ToList();

        // Counts every listing that scored above zero, before the MaxResults cut, so it can exceed
        // the number returned.
        result.TotalMatchCount = scoredMatches.Count;

        return Result<MarketplaceMatchResultDto>.Success(result);
    }
}
