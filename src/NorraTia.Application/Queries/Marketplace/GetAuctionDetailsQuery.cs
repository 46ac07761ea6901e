/*
 * Loads one non-deleted auction listing with its item, seller, leading bidder and up to twenty
 * highest non-deleted bids, then flattens it into a details DTO with amounts converted from cents
 * to currency units, timing, anonymised bid history and the viewer's own bid status. A second,
 * tracked query then records a view and saves it, and a failure in that step is only logged, so
 * the caller still gets the DTO. Any other exception becomes a failed result carrying the
 * exception message.
 */
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

#region Query

/// <summary>
/// Query to get auction details by listing ID.
/// Returns detailed auction information including bids and timing.
/// </summary>
public sealed record GetAuctionDetailsQuery : IQuery<Result<AuctionDetailsDto>>
{
    /// <summary>
    /// The listing ID (internal or public).
    /// </summary>
    public required Guid ListingId { get; init; }

    /// <summary>
    /// Current user's ID if authenticated (for showing their bid status).
    /// </summary>
    public Guid? ViewerId { get; init; }
}

/// <summary>
/// Validator for GetAuctionDetailsQuery.
/// </summary>
public sealed class GetAuctionDetailsQueryValidator : AbstractValidator<GetAuctionDetailsQuery>
{
    public GetAuctionDetailsQueryValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, the only value it treats as empty.
        RuleFor(x => x.ListingId)
            .NotEmpty().WithMessage("Listing ID is required");
    }
}

#endregion

/// <summary>
/// Handler for GetAuctionDetailsQuery.
/// </summary>
public class GetAuctionDetailsQueryHandler : IQueryHandler<GetAuctionDetailsQuery, Result<AuctionDetailsDto>>
{
    /// <summary>
    /// Serves both the untracked read of the listing and photos and the tracked reload used to
    /// record a view.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetAuctionDetailsQueryHandler> _logger;

    public GetAuctionDetailsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetAuctionDetailsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<AuctionDetailsDto>> HandleAsync(
        GetAuctionDetailsQuery query,
        CancellationToken cancellationToken)
    {
        // Everything inside this try, including cancellation, is caught below and returned as a
        // failure result rather than thrown.
        try
        {
            // Fetch listing with related data
            var listing = await _context.MarketplaceListings
                .AsNoTracking()
                .Include(l => l.RollingStock)
                .Include(l => l.Seller)
                .Include(l => l.CurrentBidder)
                .Include(l => l.Bids
                    .Where(b => b.DeletedAt == null)
                    .OrderByDescending(b => b.BidAmountCents)
                    .Take(20))
                    .ThenInclude(b => b.Bidder)
                .Where(l => l.Id == query.ListingId && l.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // Null covers both an unknown ID and a listing whose DeletedAt is set, so callers
            // cannot tell the two apart.
            if (listing is null)
            {
                return Result<AuctionDetailsDto>.Failure("Auction not found");
            }

            // A listing that exists but is not an auction gets its own message instead of the
            // not-found one.
            if (listing.Type != ListingType.Auction)
            {
                return Result<AuctionDetailsDto>.Failure("This listing is not an auction");
            }

            // Get viewer's bid if authenticated
            AuctionBid? viewerBid = null;
            if (query.ViewerId.HasValue)
            {
                // Searches only the bids already loaded, which are the top twenty by amount, so an
                // active bid from the viewer outside that set leaves ViewerHasBid false; among
                // several active bids from the viewer, the highest wins.
                viewerBid = listing.Bids
                    .Where(b => b.BidderId == query.ViewerId.Value && b.Status == BidStatus.Active)
                    .OrderByDescending(b => b.BidAmountCents)
                    .FirstOrDefault();
            }

            // Calculate time remaining
            var timeRemaining = listing.GetTimeRemaining() ?? TimeSpan.Zero;

            // Get photos
            var photoUrls = listing.RollingStock is not null
                ? await _context.Photos
                    .AsNoTracking()
                    .Where(p => p.EntityId == listing.RollingStock.Id && p.EntityType == "RollingStock" && p.DeletedAt == null)
                    .OrderBy(p => p.DisplayOrder)
                    .Take(10)
                    .Select(p => p.StorageUrl)
                    .ToListAsync(cancellationToken)
                : new List<string>();

            // Map to DTO
            var dto = new AuctionDetailsDto
            {
                // Basic Info
                ListingId = listing.Id,
                PublicId = listing.PublicId,
                Title = listing.Title,
                Description = listing.Description,
                Status = listing.Status.ToString(),

                // Item Info
                RollingStockId = listing.RollingStockId,
                ItemName = listing.RollingStock?.Name ?? "Unknown Item",
                Manufacturer = listing.RollingStock?.Manufacturer,
                CatalogNumber = listing.RollingStock?.CatalogNumber,
                Condition = listing.Condition?.ToString(),
                PhotoUrls = photoUrls,

                // Seller Info
                SellerId = listing.SellerId,
                SellerName = GetDisplayName(listing.Seller),
                SellerLocation = listing.Location,

                // Pricing
                StartingBid = listing.StartingBid ?? 0,
                CurrentBid = listing.CurrentBid ?? listing.StartingBid ?? 0,
                MinimumNextBid = listing.GetMinimumNextBidCents() / 100m,
                ReservePrice = listing.ReservePrice,
                ReserveMet = listing.ReserveMet,
                BuyItNowPrice = listing.BuyItNowPrice,
                BuyItNowAvailable = listing.BuyItNowAvailable,
                BidIncrement = listing.BidIncrement ?? 1.00m,

                // Timing
                AuctionEndsAt = listing.AuctionEndsAt ?? listing.ExpiresAt.GetValueOrDefault(DateTime.UtcNow),
                TimeRemaining = timeRemaining,
                IsEndingSoon = listing.IsEndingSoon(),
                EnableAntiSnipe = listing.EnableAntiSnipe,
                AntiSnipeMinutes = listing.AntiSnipeMinutes,
                AntiSnipeExtensions = listing.AntiSnipeExtensions,

                // Bid Info
                BidCount = listing.BidCount,
                WatcherCount = listing.WatcherCount,
                ViewCount = listing.ViewCount,
                CurrentBidderId = listing.CurrentBidderId,
                CurrentBidderName = listing.CurrentBidder != null 
                    ? GetDisplayName(listing.CurrentBidder) 
                    : null,
                BidHistory = listing.Bids
                    .OrderByDescending(b => b.BidAmountCents)
                    .Select((b, index) => new BidHistoryItemDto
                    {
                        BidId = b.Id,
                        BidderName = b.BidderId == query.ViewerId 
                            ? "You" 
                            : $"Bidder {GetBidderNumber(listing.Bids.ToList(), b.BidderId)}",
                        IsCurrentViewer = b.BidderId == query.ViewerId,
                        BidAmount = b.BidAmountCents / 100m,
                        BidTime = b.CreatedAt,
                        IsWinningBid = b.IsWinningBid,
                        IsProxyBid = b.IsProxyBid,
                        TimeAgo = GetTimeAgo(b.CreatedAt)
                    })
                    .ToList(),

                // Viewer Status
                ViewerIsWatching = false,
                ViewerHasBid = viewerBid is not null,
                ViewerIsWinning = viewerBid?.IsWinningBid ?? false,
                ViewerMaxBid = viewerBid?.MaxBidAmount,

                // Shipping
                ShippingPrice = listing.ShippingPrice,
                ShipsTo = listing.ShipsTo,
                Location = listing.Location
            };

            // Increment view count (failures are only logged)
            try
            {
                // The listing is fetched again without AsNoTracking because the earlier instance
                // is untracked, and RecordView's change would not be saved through it; this query
                // has no DeletedAt filter.
                var listingToUpdate = await _context.MarketplaceListings
                    .FirstOrDefaultAsync(l => l.Id == query.ListingId, cancellationToken);
                    
                // Null here means the row vanished between the two queries, and the view is
                // silently skipped.
                if (listingToUpdate is not null)
                {
                    listingToUpdate.RecordView();
                    await _context.SaveChangesAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Swallowed on purpose so a failed view count never turns a successful read into
                // an error.
                _logger.LogWarning(ex, "Failed to increment view count for listing {ListingId}", query.ListingId);
            }

            return Result<AuctionDetailsDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching auction details for {ListingId}", query.ListingId);
            // The raw exception message is passed through into the failure text.
            return Result<AuctionDetailsDto>.Failure($"Failed to fetch auction details: {ex.Message}");
        }
    }

    /// <summary>
    /// Falls back in order: DisplayName, then first and last name, then UserName, then "Unknown";
    /// whitespace-only names count as missing.
    /// </summary>
    private static string GetDisplayName(ApplicationUser? user)
    {
        if (user is null) return "Unknown";
        if (!string.IsNullOrWhiteSpace(user.DisplayName)) return user.DisplayName;
        // Trim removes the gap when one part is absent, e.g. FirstName "Ana" with a null LastName
        // gives "Ana" rather than "Ana ".
        if (!string.IsNullOrWhiteSpace(user.FirstName)) return $"{user.FirstName} {user.LastName}".Trim();
        return user.UserName ?? "Unknown";
    }

    /// <summary>
    /// Numbers bidders by the order of their first appearance in the list, starting at 1; for bids
    /// by A, B, A the distinct list is [A, B], so B gets 2.
    /// </summary>
    private static int GetBidderNumber(List<AuctionBid> bids, Guid bidderId)
    {
        // A bidder not in the list yields IndexOf -1, giving 0; the distinct list is rebuilt on
        // every call, once per history row.
        return bids.Select(b => b.BidderId).Distinct().ToList().IndexOf(bidderId) + 1;
    }

    /// <summary>
    /// Compares against DateTime.UtcNow, so the input is treated as a UTC time.
    /// </summary>
    private static string GetTimeAgo(DateTime time)
    {
        var span = DateTime.UtcNow - time;
        // Each branch truncates toward zero: 90 minutes fails the under-60-minutes check, then
        // TotalHours is 1.5, so "1h ago". A future time gives a negative span and lands on "just
        // now". Spans of seven days or more fall back to a short month-and-day date in the current
        // culture.
        return span.TotalMinutes < 1 ? "just now" :
               span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes}m ago" :
               span.TotalHours < 24 ? $"{(int)span.TotalHours}h ago" :
               span.TotalDays < 7 ? $"{(int)span.TotalDays}d ago" :
               time.ToString("MMM d");
    }
}
