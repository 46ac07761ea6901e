using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Handler for the BuyNowCommand.
/// Processes an immediate purchase, ending the auction and creating a pending transaction.
/// </summary>
public class BuyNowCommandHandler : ICommandHandler<BuyNowCommand, Result<BuyNowResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly IDomainEventDispatcher _eventDispatcher;
    private readonly ILogger<BuyNowCommandHandler> _logger;

    // NorraTia takes a flat 5% platform fee on marketplace transactions (buy-now and auction sales).
    private const decimal PLATFORM_FEE_PERCENTAGE = 0.05m;

    public BuyNowCommandHandler(
        IApplicationDbContext context,
        ISubscriptionEnforcementService subscriptionEnforcement,
        IDomainEventDispatcher eventDispatcher,
        ILogger<BuyNowCommandHandler> logger)
    {
        _context = context;
        _subscriptionEnforcement = subscriptionEnforcement;
        _eventDispatcher = eventDispatcher;
        _logger = logger;
    }

    /// <summary>
    /// The 5% fee is truncated toward zero by the long cast. For example, a price of 12,345 cents
    /// gives 617.25, which is stored as 617 cents.
    /// </summary>
    public async Task<Result<BuyNowResult>> HandleAsync(
        BuyNowCommand command, 
        CancellationToken cancellationToken)
    {
        try
        {
            // Gate: the buyer's plan must include marketplace purchase access
            // (Buy It Now is a purchase on an auction listing). Reported before
            // the listing is even looked up.
            var access = await _subscriptionEnforcement.CanAccessMarketplaceAsync(
                command.OrganizationId, requiresTransactionAccess: true, cancellationToken);
            if (!access.IsAllowed)
            {
                _logger.LogWarning(
                    "Buy It Now denied for organization {OrganizationId}: {DenialReason}",
                    command.OrganizationId, access.DenialReason);

                // Denials are returned as a successful Result carrying a failed BuyNowResult, so
                // callers can tell business refusals apart from the Failure result built in the
                // generic catch below.
                return Result<BuyNowResult>.Success(BuyNowResult.Failed(
                    access.DenialReason ?? "You cannot purchase from the marketplace on your current plan."));
            }

            // Load the listing with related data
            var listing = await _context.MarketplaceListings
                .Include(l => l.Bids.Where(b => b.DeletedAt == null))
                .Include(l => l.Seller)
                .Include(l => l.Organization)
                .FirstOrDefaultAsync(l => l.Id == command.ListingId && l.DeletedAt == null, cancellationToken);

            if (listing == null)
            {
                return Result<BuyNowResult>.Success(BuyNowResult.Failed("Listing not found"));
            }

            // Validate this is an auction listing with Buy It Now available
            if (listing.Type != ListingType.Auction)
            {
                return Result<BuyNowResult>.Success(BuyNowResult.Failed("This listing is not an auction. Use standard purchase flow."));
            }

            // Checked before the status and time checks, so a fixed-price listing with no buy-now
            // price reports this message rather than "not active".
            if (!listing.BuyItNowPriceCents.HasValue || listing.BuyItNowPriceCents <= 0)
            {
                return Result<BuyNowResult>.Success(BuyNowResult.Failed("Buy It Now is not available for this auction"));
            }

            if (listing.Status != ListingStatus.Active)
            {
                return Result<BuyNowResult>.Success(BuyNowResult.Failed("Auction is not active"));
            }

            // Check if auction has already ended
            if (listing.AuctionEndsAt.HasValue && DateTime.UtcNow >= listing.AuctionEndsAt.Value)
            {
                return Result<BuyNowResult>.Success(BuyNowResult.Failed("Auction has ended"));
            }

            // Verify Buy It Now is still available
            if (!listing.BuyItNowAvailable)
            {
                return Result<BuyNowResult>.Success(BuyNowResult.Failed("Buy It Now is no longer available for this auction."));
            }

            // Prevent seller from buying their own listing
            if (command.BuyerId == listing.SellerId)
            {
                return Result<BuyNowResult>.Success(BuyNowResult.Failed("You cannot purchase your own listing"));
            }

            // Get effective price
            int purchasePriceCents = listing.BuyItNowPriceCents.Value;

            // Calculate platform fee (flat 5%)
            long platformFeeCents = (long)(purchasePriceCents * PLATFORM_FEE_PERCENTAGE);

            // Process Buy It Now - ends auction and marks listing as sold
            listing.ProcessBuyItNow(command.BuyerId);

            // Create pending purchase record
            var purchase = MarketplacePurchase.Create(
                listing: listing,
                buyerId: command.BuyerId,
                totalAmountCents: purchasePriceCents,
                platformFeeCents: platformFeeCents,
                useLocalPickup: false);

            // The purchase and the listing changes made by ProcessBuyItNow are saved in one
            // SaveChangesAsync call. An exception here leaves nothing saved and falls to the catch
            // blocks.
            await _context.MarketplacePurchases.AddAsync(purchase, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // Dispatch domain events
            await _eventDispatcher.DispatchAsync(listing.DomainEvents, cancellationToken);
            // Events are cleared only after DispatchAsync returns. If dispatch throws, the sale is
            // already saved, yet the caller still gets a Failure result.
            listing.ClearDomainEvents();

            _logger.LogInformation(
                "Buy It Now completed for auction {ListingId} by {BuyerId} at ${Price}",
                command.ListingId,
                command.BuyerId,
                purchasePriceCents / 100m);

            // The buyer finishes at /app/marketplace/purchase/{id}.
            var purchaseUrl = $"/app/marketplace/purchase/{listing.Id}?buyitnow=true&purchaseId={purchase.Id}";

            // The seller's onboarded Stripe account, if any.
            var sellerConnectedAccount = await _context.StripeConnectedAccounts
                .FirstOrDefaultAsync(
                    a => a.UserId == listing.SellerId && a.IsOnboardingComplete,
                    cancellationToken);

            // The seller account id is null when the seller has no connected account with
            // onboarding complete. The purchase is still recorded and the success result is
            // returned.
            return Result<BuyNowResult>.Success(BuyNowResult.Succeeded(
                purchase.Id,
                purchaseUrl,
                purchasePriceCents,
                sellerConnectedAccount?.StripeAccountId));
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is treated as a business refusal, and its message goes to
            // the buyer as the failure reason. ProcessBuyItNow and MarketplacePurchase.Create can
            // raise it.
            _logger.LogWarning(ex, "Invalid Buy It Now operation for listing {ListingId}", command.ListingId);
            return Result<BuyNowResult>.Success(BuyNowResult.Failed(ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing Buy It Now for listing {ListingId}", command.ListingId);
            // Any other exception becomes a Failure result. ex.Message is included in the returned
            // text.
            return Result<BuyNowResult>.Failure($"Failed to process Buy It Now: {ex.Message}");
        }
    }
}
