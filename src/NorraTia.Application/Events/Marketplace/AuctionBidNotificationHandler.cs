/*
 * Turns bidding events into user notifications: each handler loads or receives the auction
 * listing, builds a message from it and the bid, sends it through the notification service and
 * logs the send. Bid amounts are stored as whole cents and divided by 100m only for display. Every
 * handler catches all exceptions and logs them rather than rethrowing, so a failed notification
 * never fails whoever raised the event. When a listing cannot be found, the handler returns
 * without notifying or logging.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Events.Marketplace;

/// <summary>
/// Handles notifications for auction/bidding events.
/// Sends notifications to relevant parties when bidding activity occurs.
/// </summary>
public class AuctionBidNotificationHandler :
    IDomainEventHandler<BidPlacedEvent>,
    IDomainEventHandler<BidOutbidEvent>,
    IDomainEventHandler<BidWonEvent>,
    IDomainEventHandler<AuctionEndedEvent>
{
    private readonly INotificationService _notificationService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AuctionBidNotificationHandler> _logger;

    public AuctionBidNotificationHandler(
        INotificationService notificationService,
        IApplicationDbContext context,
        ILogger<AuctionBidNotificationHandler> logger)
    {
        _notificationService = notificationService;
        _context = context;
        _logger = logger;
    }

    public async Task HandleAsync(BidPlacedEvent domainEvent, CancellationToken cancellationToken)
    {
        try
        {
            var bid = domainEvent.Bid;
            // FindAsync takes the key values as an object array; the listing's key is the bid's
            // ListingId.
            var listing = await _context.MarketplaceListings
                .FindAsync(new object[] { bid.ListingId }, cancellationToken);

            // A missing listing ends the handler quietly, because every message needs its title
            // and seller.
            if (listing == null) return;

            // Notify seller about new bid
            await _notificationService.SendSystemNotificationAsync(
                listing.SellerId,
                "New Bid Received",
                $"New bid of ${bid.BidAmountCents / 100m:N2} on your auction: {listing.Title}",
                cancellationToken);

            // This line is reached only after the send completed without throwing.
            _logger.LogInformation(
                "Sent bid notification to seller {SellerId} for auction {ListingId}",
                listing.SellerId, listing.Id);
        }
        catch (Exception ex)
        {
            // Logged and swallowed; nothing is sent or retried after a failure.
            _logger.LogError(ex,
                "Error sending bid placed notification for bid {BidId}",
                domainEvent.Bid.Id);
        }
    }

    /// <summary>
    /// Notifies the bidder on the bid carried by the event, which is the one that has been beaten,
    /// with the listing's current and minimum next bid.
    /// </summary>
    public async Task HandleAsync(BidOutbidEvent domainEvent, CancellationToken cancellationToken)
    {
        try
        {
            var bid = domainEvent.Bid;
            var listing = await _context.MarketplaceListings
                .FindAsync(new object[] { bid.ListingId }, cancellationToken);

            if (listing == null) return;

            // The minimum is computed in cents by the listing and converted for display, so 15000
            // cents shows as 150.00 under N2 formatting.
            var minimumNextBid = listing.GetMinimumNextBidCents() / 100m;

            await _notificationService.SendSystemNotificationAsync(
                bid.BidderId,
                "You've Been Outbid",
                $"You've been outbid on: {listing.Title}. Current bid is now ${listing.CurrentBid:N2}. Minimum next bid: ${minimumNextBid:N2}",
                cancellationToken);

            _logger.LogInformation(
                "Sent outbid notification to bidder {BidderId} for auction {ListingId}",
                bid.BidderId, listing.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error sending outbid notification for bid {BidId}",
                domainEvent.Bid.Id);
        }
    }

    /// <summary>
    /// Sends two messages, winner first, then seller; if the first send throws, the seller is not
    /// notified.
    /// </summary>
    public async Task HandleAsync(BidWonEvent domainEvent, CancellationToken cancellationToken)
    {
        try
        {
            var bid = domainEvent.Bid;
            var listing = await _context.MarketplaceListings
                .FindAsync(new object[] { bid.ListingId }, cancellationToken);

            if (listing == null) return;

            // Notify winner
            await _notificationService.SendSystemNotificationAsync(
                bid.BidderId,
                "Congratulations! You Won",
                $"Congratulations! You won the auction: {listing.Title} for ${bid.BidAmountCents / 100m:N2}",
                cancellationToken);

            // Notify seller
            await _notificationService.SendSystemNotificationAsync(
                listing.SellerId,
                "Auction Sold",
                $"Your auction has ended: {listing.Title} sold for ${bid.BidAmountCents / 100m:N2}",
                cancellationToken);

            // Reached only when both sends succeeded.
            _logger.LogInformation(
                "Sent auction won notifications for auction {ListingId}, winner {WinnerId}",
                listing.Id, bid.BidderId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error sending bid won notification for bid {BidId}",
                domainEvent.Bid.Id);
        }
    }

    /// <summary>
    /// Uses the listing carried on the event instead of loading it, and does nothing at all when
    /// the auction ended successfully, since BidWonEvent covers that case.
    /// </summary>
    public async Task HandleAsync(AuctionEndedEvent domainEvent, CancellationToken cancellationToken)
    {
        try
        {
            var listing = domainEvent.Listing;

            // If auction ended without winner, notify seller
            if (!domainEvent.WasSuccessful)
            {
                // No bids means the lack of sale is attributed to having no bids; any bid at all
                // means it is attributed to the reserve.
                var reason = listing.BidCount == 0
                    ? "no bids were placed"
                    : "reserve price was not met";

                await _notificationService.SendSystemNotificationAsync(
                    listing.SellerId,
                    "Auction Ended Without Sale",
                    $"Your auction has ended without a sale: {listing.Title} ({reason})",
                    cancellationToken);

                // If there were bids, notify every bidder
                if (listing.BidCount > 0 && listing.Bids != null)
                {
                    // Distinct collapses repeat bids so each bidder gets one message; bids from A,
                    // A and B yield two notifications. Both BidCount and a non-null Bids
                    // collection are required before any bidder is notified.
                    var topBidders = listing.Bids
                        .Select(b => b.BidderId)
                        .Distinct()
                        .ToList();

                    // Sends run one after another, so an exception stops the remaining bidders
                    // from being notified.
                    foreach (var bidderId in topBidders)
                    {
                        await _notificationService.SendSystemNotificationAsync(
                            bidderId,
                            "Auction Ended",
                            $"The auction you bid on has ended without a sale: {listing.Title}",
                            cancellationToken);
                    }
                }

                _logger.LogInformation(
                    "Sent auction ended (no sale) notifications for auction {ListingId}",
                    listing.Id);
            }
        }
        catch (Exception ex)
        {
            // The listing id comes from the event, so it can be logged even when a send failed.
            _logger.LogError(ex,
                "Error sending auction ended notification for listing {ListingId}",
                domainEvent.Listing.Id);
        }
    }
}
