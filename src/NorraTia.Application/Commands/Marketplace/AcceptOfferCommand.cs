/*
 * Lets the seller of a listing accept one pending offer. The handler loads the offer with its
 * listing, seller and offeror. It returns a failed result without changing anything if the offer
 * is missing, the caller is not the seller, the offer is not pending or the listing is not
 * available. Otherwise it accepts the offer, sets the listing price to the offer amount, rejects
 * and notifies the other pending offers, records a purchase and notifies the winning offeror, then
 * returns the purchase id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Only the offer id is carried; the acting user is taken from the database context, not from the
/// command.
/// </summary>
public class AcceptOfferCommand : ICommand<AcceptOfferResult>
{
    public Guid OfferId { get; set; }
}

/// <summary>
/// Business-rule failures come back through Success and ErrorMessage rather than exceptions, and
/// PurchaseId is set only on success.
/// </summary>
public class AcceptOfferResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? PurchaseId { get; set; }
}

public class AcceptOfferCommandHandler : ICommandHandler<AcceptOfferCommand, AcceptOfferResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AcceptOfferCommandHandler> _logger;

    public AcceptOfferCommandHandler(
        IApplicationDbContext context,
        ILogger<AcceptOfferCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<AcceptOfferResult> HandleAsync(AcceptOfferCommand command, CancellationToken cancellationToken)
    {
        // A missing user throws instead of returning a failed result, unlike the rule checks
        // below.
        var currentUserId = _context.CurrentUserId
            ?? throw new InvalidOperationException("No user context");

        // The listing and seller are loaded with the offer because the checks and later steps read
        // the listing's seller, status, price and title.
        var offer = await _context.MarketplaceOffers
            .Include(o => o.Listing)
                .ThenInclude(l => l.Seller)
            .Include(o => o.Offeror)
            .FirstOrDefaultAsync(o => o.Id == command.OfferId, cancellationToken);

        if (offer == null)
        {
            return new AcceptOfferResult { Success = false, ErrorMessage = "Offer not found" };
        }

        // Verify this is the seller
        if (offer.Listing.SellerId != currentUserId)
        {
            return new AcceptOfferResult { Success = false, ErrorMessage = "Only the seller can accept offers" };
        }

        // Verify offer is still pending
        if (offer.Status != OfferStatus.Pending)
        {
            return new AcceptOfferResult { Success = false, ErrorMessage = "This offer is no longer active" };
        }

        // Verify listing is still available
        if (offer.Listing.Status != ListingStatus.Available)
        {
            return new AcceptOfferResult { Success = false, ErrorMessage = "This listing is no longer available" };
        }

        // Accept the offer
        offer.Accept();

        // Update listing price to the accepted offer amount
        offer.Listing.UpdatePrice(offer.OfferAmountCents);

        // Reject all other pending offers on this listing
        var otherOffers = await _context.MarketplaceOffers
            .Where(o => o.ListingId == offer.ListingId && o.Id != offer.Id && o.Status == OfferStatus.Pending)
            .ToListAsync(cancellationToken);

        // The query above skips the accepted offer by Id because its new status is not saved yet,
        // so the database still reports it as Pending and would otherwise reject it too.
        foreach (var otherOffer in otherOffers)
        {
            otherOffer.Reject();

            // Notify rejected offerors
            var rejectionNotification = MarketplaceNotification.CreateOfferRejectedNotification(
                otherOffer.OfferorId,
                offer.Listing.Title,
                otherOffer.Id,
                offer.ListingId);
            _context.MarketplaceNotifications.Add(rejectionNotification);
        }

        // Create a purchase record for the accepted offer
        var purchase = Domain.Entities.MarketplacePurchase.Create(
            offer.Listing,
            offer.OfferorId,
            offer.OfferAmountCents,
            (long)(offer.OfferAmountCents * 0.05m), // 5% platform fee
            false); // Not direct purchase

        // The fee is 5% of the offer amount, and the cast to long truncates it: an offer of 1999
        // cents gives 99.95, which is stored as 99.
        _context.MarketplacePurchases.Add(purchase);

        // Create notification for accepted offeror
        var acceptanceNotification = MarketplaceNotification.CreateOfferAccepted(
            offer.OfferorId,
            offer.Listing.Title,
            offer.Id,
            offer.ListingId);
        _context.MarketplaceNotifications.Add(acceptanceNotification);

        // Nothing above is written until this single call, so a return or exception earlier leaves
        // the stored offer, listing and other offers unchanged.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Accepted offer {OfferId} for listing {ListingId} at {Amount} cents",
            offer.Id, offer.ListingId, offer.OfferAmountCents);

        // The purchase id is read after saving, so it is the id of the stored record.
        return new AcceptOfferResult { Success = true, PurchaseId = purchase.Id };
    }
}
