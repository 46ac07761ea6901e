namespace NorraTia.Application.Commands.Marketplace;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Handles placing bids on auction-style marketplace listings.
/// Implements proxy bidding: if a bidder has a maximum bid amount,
/// the system automatically bids on their behalf up to that maximum.
/// </summary>
public class PlaceBidCommandHandler : ICommandHandler<PlaceBidCommand, Result<PlaceBidResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDomainEventDispatcher _eventDispatcher;
    private readonly ILogger<PlaceBidCommandHandler> _logger;

    public PlaceBidCommandHandler(
        IApplicationDbContext context,
        IDomainEventDispatcher eventDispatcher,
        ILogger<PlaceBidCommandHandler> logger)
    {
        _context = context;
        _eventDispatcher = eventDispatcher;
        _logger = logger;
    }

    public async Task<Result<PlaceBidResult>> HandleAsync(
        PlaceBidCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Get the listing with related data
            var listing = await _context.MarketplaceListings
                .Include(l => l.Bids.Where(b => b.DeletedAt == null))
                .FirstOrDefaultAsync(l => l.Id == command.ListingId && l.DeletedAt == null, cancellationToken);

            if (listing == null)
            {
                return Result<PlaceBidResult>.Failure("Listing not found");
            }

            if (listing.Type != ListingType.Auction)
            {
                return Result<PlaceBidResult>.Failure("This listing is not an auction");
            }

            if (listing.Status != ListingStatus.Active)
            {
                return Result<PlaceBidResult>.Failure("Auction is not active");
            }

            // A listing with no end time is never treated as ended by this check. At exactly the
            // end instant, bids are refused.
            if (listing.AuctionEndsAt.HasValue && DateTime.UtcNow >= listing.AuctionEndsAt.Value)
            {
                return Result<PlaceBidResult>.Failure("Auction has ended");
            }

            // Cannot bid on own listing
            if (command.BidderId == listing.SellerId)
            {
                return Result<PlaceBidResult>.Failure("You cannot bid on your own auction");
            }

            // Validate minimum bid
            var minimumBid = listing.GetMinimumNextBidCents();
            // The minimum is read before any state changes. A bid below it is stored nowhere and
            // changes nothing.
            if (command.BidAmountCents < minimumBid)
            {
                // A bid rejected by a business rule is returned as a successful Result carrying a
                // failed outcome. Failure is kept for a missing listing or an auction that cannot
                // take bids.
                return Result<PlaceBidResult>.Success(PlaceBidResult.Failed(
                    $"Minimum bid is ${minimumBid / 100m:N2}"));
            }

            // Get current winning bid
            var currentWinningBid = listing.Bids
                .Where(b => b.IsWinningBid && b.Status == BidStatus.Active)
                .OrderByDescending(b => b.BidAmountCents)
                .FirstOrDefault();

            // This is captured before ProcessBid so that a new anti-snipe extension can be
            // detected by comparing counts afterwards.
            var previousExtensions = listing.AntiSnipeExtensions;

            // Implement proxy bidding
            if (currentWinningBid != null && currentWinningBid.MaxBidAmountCents.HasValue && currentWinningBid.BidderId != command.BidderId)
            {
                // Current winner has a maximum bid set (proxy bid)
                var result = await ProcessWithProxyBidding(listing, currentWinningBid, command, cancellationToken);
                return Result<PlaceBidResult>.Success(result);
            }

            // Standard bid - no existing proxy bid or same bidder
            var bid = AuctionBid.Create(
                command.OrganizationId,
                command.ListingId,
                command.BidderId,
                command.BidAmountCents,
                command.MaxBidAmountCents,
                command.IpAddress,
                command.UserAgent);

            // Mark previous bid as outbid
            if (currentWinningBid != null)
            {
                // The old leader is demoted before the listing is updated, so only one bid is left
                // marked winning.
                currentWinningBid.MarkAsOutbid();
            }

            // Process bid on listing
            listing.ProcessBid(command.BidderId, command.BidAmountCents);

            // Mark new bid as winning
            bid.SetAsWinningBid();

            await _context.AuctionBids.AddAsync(bid, cancellationToken);
            // Changes are saved before events are dispatched, so handlers see persisted state. If
            // saving throws, no events go out.
            await _context.SaveChangesAsync(cancellationToken);

            // Dispatch events
            await _eventDispatcher.DispatchAsync(bid.DomainEvents, cancellationToken);
            bid.ClearDomainEvents();

            // Listing events are dispatched after the bid events.
            await _eventDispatcher.DispatchAsync(listing.DomainEvents, cancellationToken);
            listing.ClearDomainEvents();

            _logger.LogInformation(
                "Bid placed on auction {ListingId} by {BidderId} for ${Amount}",
                command.ListingId,
                command.BidderId,
                command.BidAmountCents / 100m);

            // The count only rises when this bid made ProcessBid extend the auction.
            var antiSnipeTriggered = listing.AntiSnipeExtensions > previousExtensions;

            return Result<PlaceBidResult>.Success(
                PlaceBidResult.Succeeded(
                    bid.Id,
                    isWinning: true,
                    currentHighBid: listing.CurrentBidCents ?? 0,
                    minimumNextBid: listing.GetMinimumNextBidCents(),
                    bidCount: listing.BidCount,
                    timeRemaining: listing.GetTimeRemaining(),
                    auctionExtended: antiSnipeTriggered));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Invalid bid operation for listing {ListingId}", command.ListingId);
            // Domain rule violations thrown from the entities are reported to the bidder as a
            // failed bid, not as a system error.
            return Result<PlaceBidResult>.Success(PlaceBidResult.Failed(ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error placing bid on listing {ListingId}", command.ListingId);
            // Any other error becomes a Failure, and the exception message is passed to the
            // caller.
            return Result<PlaceBidResult>.Failure($"Failed to place bid: {ex.Message}");
        }
    }

    private async Task<PlaceBidResult> ProcessWithProxyBidding(
        MarketplaceListing listing,
        AuctionBid currentWinningBid,
        PlaceBidCommand command,
        CancellationToken cancellationToken)
    {
        // This is non-null here because the caller only takes this path when the winning bid has a
        // maximum.
        var existingMax = currentWinningBid.MaxBidAmountCents!.Value;
        // If the listing sets no increment, the proxy steps by 100 cents.
        var increment = listing.BidIncrementCents ?? 100;

        // A tie goes to the existing proxy. A challenger whose highest amount (bid or maximum)
        // equals the proxy's maximum is still outbid, because the earlier maximum takes precedence.
        var challengerMax = Math.Max(command.BidAmountCents, command.MaxBidAmountCents ?? 0);
        if (challengerMax <= existingMax)
        {
            // New bidder's highest amount is less than or equal to existing max
            // Record the new bid AND the proxy bid that outbids it
            var challengerBid = AuctionBid.Create(
                command.OrganizationId,
                command.ListingId,
                command.BidderId,
                command.BidAmountCents,
                command.MaxBidAmountCents,
                command.IpAddress,
                command.UserAgent);

            // Proxy bid auto-responds: bid increment above challenger or up to max
            var proxyResponseAmount = Math.Min(command.BidAmountCents + increment, existingMax);

            // Create proxy response bid
            var proxyBid = AuctionBid.CreateProxyBid(
                listing.OrganizationId,
                listing.Id,
                currentWinningBid.BidderId,
                proxyResponseAmount,
                currentWinningBid.BidAmountCents,
                currentWinningBid.CreatedAt);

            // Mark challenger as outbid (they were proxy-bid against)
            challengerBid.MarkAsOutbid();

            // Previous high bid is no longer winning
            currentWinningBid.MarkAsOutbid();

            // Proxy bid becomes winning
            proxyBid.SetAsWinningBid();

            // Update listing with proxy amount
            listing.ProcessBid(currentWinningBid.BidderId, proxyResponseAmount);

            // Save both bids
            await _context.AuctionBids.AddAsync(challengerBid, cancellationToken);
            await _context.AuctionBids.AddAsync(proxyBid, cancellationToken);
            // Both new bids and the demotion of the old leader are committed in one save.
            await _context.SaveChangesAsync(cancellationToken);

            // Dispatch events
            await _eventDispatcher.DispatchAsync(challengerBid.DomainEvents, cancellationToken);
            challengerBid.ClearDomainEvents();

            await _eventDispatcher.DispatchAsync(proxyBid.DomainEvents, cancellationToken);
            proxyBid.ClearDomainEvents();

            await _eventDispatcher.DispatchAsync(listing.DomainEvents, cancellationToken);
            listing.ClearDomainEvents();

            _logger.LogInformation(
                "Bid on auction {ListingId} outbid by proxy. Challenger: ${ChallengerAmount}, Proxy response: ${ProxyAmount}",
                command.ListingId,
                command.BidAmountCents / 100m,
                proxyResponseAmount / 100m);

            return PlaceBidResult.OutbidByProxy(
                challengerBid.Id,
                proxyResponseAmount,
                listing.GetMinimumNextBidCents(),
                listing.BidCount);
        }
        else
        {
            // New bidder's maximum exceeds the existing proxy max - new bidder wins
            var winningAmount = Math.Max(command.BidAmountCents, Math.Min(existingMax + increment, challengerMax));
            var newWinningBid = AuctionBid.Create(
                command.OrganizationId,
                command.ListingId,
                command.BidderId,
                winningAmount,
                command.MaxBidAmountCents,
                command.IpAddress,
                command.UserAgent);

            // Mark previous proxy bid as outbid
            currentWinningBid.MarkAsOutbid();

            // New bid becomes winning
            newWinningBid.SetAsWinningBid();

            // Update listing
            listing.ProcessBid(command.BidderId, winningAmount);

            await _context.AuctionBids.AddAsync(newWinningBid, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // Dispatch events
            await _eventDispatcher.DispatchAsync(newWinningBid.DomainEvents, cancellationToken);
            newWinningBid.ClearDomainEvents();

            await _eventDispatcher.DispatchAsync(listing.DomainEvents, cancellationToken);
            listing.ClearDomainEvents();

            _logger.LogInformation(
                "Bid on auction {ListingId} exceeded proxy max. New high bid: ${Amount}",
                command.ListingId,
                winningAmount / 100m);

            return PlaceBidResult.Succeeded(
                newWinningBid.Id,
                isWinning: true,
                currentHighBid: listing.CurrentBidCents ?? 0,
                minimumNextBid: listing.GetMinimumNextBidCents(),
                bidCount: listing.BidCount,
                timeRemaining: listing.GetTimeRemaining(),
                auctionExtended: false);
        }
    }
}
