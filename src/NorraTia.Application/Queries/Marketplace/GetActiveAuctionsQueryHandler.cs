/*
 * Returns one page of active auctions. It filters live auction listings by optional end window,
 * manufacturer and search term, counts the filtered rows, then sorts (soonest ending by default)
 * and pages them. A second query loads one photo per rolling stock item on that page, and the rows
 * are mapped into list items with bid, reserve and time-remaining fields. Any exception is logged
 * and returned as a failed Result instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

/// <summary>
/// Handler for fetching active auctions
/// </summary>
public class GetActiveAuctionsQueryHandler : IQueryHandler<GetActiveAuctionsQuery, Result<AuctionListResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetActiveAuctionsQueryHandler> _logger;

    public GetActiveAuctionsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetActiveAuctionsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Page is 1-based: with Page 2 and PageSize 20, the query skips 20 rows and takes the next 20.
    /// </summary>
    public async Task<Result<AuctionListResult>> HandleAsync(GetActiveAuctionsQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // The current time is captured once, so the filters, time remaining and end-time
            // fallbacks all use the same instant.
            var now = DateTime.UtcNow;

            // A listing qualifies only if it is an active auction with an end time in the future
            // and is not soft-deleted. Seller and RollingStock are included because the mapping
            // reads them after the query has run.
            var listingsQuery = _context.MarketplaceListings
                .AsNoTracking()
                .Include(l => l.RollingStock)
                .Include(l => l.Seller)
                .Where(l => l.Type == ListingType.Auction && l.Status == ListingStatus.Active && l.AuctionEndsAt.HasValue && l.AuctionEndsAt.Value > now && l.DeletedAt == null);

            // Filter by ending soon
            if (query.EndingSoonHours.HasValue)
            {
                // For example, with EndingSoonHours 6 only auctions ending within the next six
                // hours remain.
                var cutoff = now.AddHours(query.EndingSoonHours.Value);
                listingsQuery = listingsQuery.Where(l => l.AuctionEndsAt <= cutoff);
            }

            // Filter by manufacturer
            if (!string.IsNullOrWhiteSpace(query.Manufacturer))
            {
                // Both sides are lowercased, so the match is a case-insensitive substring match.
                listingsQuery = listingsQuery.Where(l =>
                    l.RollingStock != null &&
                    l.RollingStock.Manufacturer != null &&
                    l.RollingStock.Manufacturer.ToLower().Contains(query.Manufacturer.ToLower()));
            }

            // Filter by search term
            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                var term = query.SearchTerm.ToLower();
                // A listing is kept if the term appears in any of its title, description,
                // manufacturer or catalog number.
                listingsQuery = listingsQuery.Where(l =>
                    l.Title.ToLower().Contains(term) ||
                    (l.Description != null && l.Description.ToLower().Contains(term)) ||
                    (l.RollingStock != null && l.RollingStock.Manufacturer != null && l.RollingStock.Manufacturer.ToLower().Contains(term)) ||
                    (l.RollingStock != null && l.RollingStock.CatalogNumber != null && l.RollingStock.CatalogNumber.ToLower().Contains(term)));
            }

            // Get total count
            var totalCount = await listingsQuery.CountAsync(cancellationToken);

            // Apply sorting
            var sortedQuery = query.SortBy?.ToLower() switch
            {
                "newest" => listingsQuery.OrderByDescending(l => l.CreatedAt),
                "most_bids" => listingsQuery.OrderByDescending(l => l.BidCount),
                "price_low" => listingsQuery.OrderBy(l => l.CurrentBidCents ?? l.StartingBidCents ?? 0),
                "price_high" => listingsQuery.OrderByDescending(l => l.CurrentBidCents ?? l.StartingBidCents ?? 0),
                _ => listingsQuery.OrderBy(l => l.AuctionEndsAt)
            };

            // Apply paging
            var listings = await sortedQuery
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .ToListAsync(cancellationToken);

            // Get photos for the RollingStock items
            var rollingStockIds = listings
                .Where(l => l.RollingStock != null)
                .Select(l => l.RollingStock!.Id)
                .ToList();

            // One query fetches the photos for every item on the page. For each rolling stock id
            // it keeps the photo with the lowest DisplayOrder, so items without photos are absent
            // from the dictionary and get a null URL.
            var primaryPhotos = await _context.Photos
                .AsNoTracking()
                .Where(p => rollingStockIds.Contains(p.EntityId) &&
                           p.EntityType == "RollingStock" &&
                           p.DeletedAt == null)
                .GroupBy(p => p.EntityId)
                .Select(g => new { EntityId = g.Key, Photo = g.OrderBy(p => p.DisplayOrder).FirstOrDefault() })
                .ToDictionaryAsync(x => x.EntityId, x => x.Photo, cancellationToken);

            // The base filter only admits listings with an end time, so the fallback to now would
            // give a zero remaining time and "Ended".
            var auctions = listings.Select(l => new AuctionListItemDto
            {
                ListingId = l.Id,
                PublicId = l.PublicId,
                Title = l.Title,
                PrimaryPhotoUrl = l.RollingStock != null && primaryPhotos.TryGetValue(l.RollingStock.Id, out var photo)
                    ? photo?.StorageUrl
                    : null,
                Manufacturer = l.RollingStock?.Manufacturer,
                CurrentBid = l.CurrentBid ?? l.StartingBid ?? 0,
                StartingBid = l.StartingBid ?? 0,
                HasReserve = l.ReservePriceCents.HasValue,
                ReserveMet = l.ReserveMet,
                BuyItNowPrice = l.BuyItNowPrice,
                BuyItNowAvailable = l.BuyItNowAvailable,
                BidCount = l.BidCount,
                WatcherCount = l.WatcherCount,
                AuctionEndsAt = l.AuctionEndsAt ?? now,
                TimeRemaining = (l.AuctionEndsAt ?? now) - now,
                IsEndingSoon = l.IsEndingSoon(),
                TimeRemainingDisplay = FormatTimeRemaining((l.AuctionEndsAt ?? now) - now),
                SellerName = GetDisplayName(l.Seller),
                Location = l.Location
            }).ToList();

            // TotalCount was taken before paging, so it covers every filtered listing, not just
            // this page.
            return Result<AuctionListResult>.Success(new AuctionListResult
            {
                Auctions = auctions,
                TotalCount = totalCount,
                Page = query.Page,
                PageSize = query.PageSize
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching active auctions");
            // The exception message is passed through in the failure text.
            return Result<AuctionListResult>.Failure($"Failed to fetch auctions: {ex.Message}");
        }
    }

    /// <summary>
    /// Names are tried in order: display name, first name with last initial, user name, and finally
    /// "Unknown".
    /// </summary>
    private static string GetDisplayName(Domain.Identity.ApplicationUser? user)
    {
        if (user == null) return "Unknown";
        if (!string.IsNullOrWhiteSpace(user.DisplayName)) return user.DisplayName;
        // For example, FirstName "Ana" and LastName "Berg" give "Ana B.".
        if (!string.IsNullOrWhiteSpace(user.FirstName)) return $"{user.FirstName} {(string.IsNullOrEmpty(user.LastName) ? null : user.LastName.Substring(0, 1))}.".Trim();
        return user.UserName ?? "Unknown";
    }

    /// <summary>
    /// Only the two largest units are shown. For example, 1 day 3 hours gives "1d 3h", 90 minutes
    /// gives "1h 30m", and 45 seconds gives "45s".
    /// </summary>
    private static string FormatTimeRemaining(TimeSpan time)
    {
        // A zero or negative span means the end time has passed.
        if (time <= TimeSpan.Zero) return "Ended";
        if (time.TotalDays >= 1) return $"{(int)time.TotalDays}d {time.Hours}h";
        if (time.TotalHours >= 1) return $"{(int)time.TotalHours}h {time.Minutes}m";
        if (time.TotalMinutes >= 1) return $"{(int)time.TotalMinutes}m";
        return $"{time.Seconds}s";
    }
}
