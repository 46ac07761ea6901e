/*
 * Lets the seller of a listing reject a pending offer on it and informs the offeror through a
 * marketplace notification. The handler throws only when there is no user context. A missing
 * offer, a caller who is not the listing's seller, or an offer that is not pending each logs a
 * warning and returns false. The rejection and the new notification are saved in one
 * SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Marketplace;

public class RejectOfferCommand : ICommand<bool>
{
    public Guid OfferId { get; set; }
}

public class RejectOfferCommandHandler : ICommandHandler<RejectOfferCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RejectOfferCommandHandler> _logger;

    public RejectOfferCommandHandler(
        IApplicationDbContext context,
        ILogger<RejectOfferCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(RejectOfferCommand command, CancellationToken cancellationToken)
    {
        // The user is resolved before any query, so a missing user context throws even for an
        // unknown offer.
        var currentUserId = _context.CurrentUserId
            ?? throw new InvalidOperationException("No user context");

        // Find the offer with listing
        var offer = await _context.MarketplaceOffers
            .Include(o => o.Listing)
            .FirstOrDefaultAsync(o => o.Id == command.OfferId, cancellationToken);

        // The listing is included in the query above because both the seller check and the
        // notification's title read offer.Listing.
        if (offer == null)
        {
            _logger.LogWarning("Offer {OfferId} not found", command.OfferId);
            return false;
        }

        // Only the seller can reject an offer
        if (offer.Listing.SellerId != currentUserId)
        {
            _logger.LogWarning("User {UserId} attempted to reject offer {OfferId} but is not the seller",
                currentUserId, command.OfferId);
            return false;
        }

        // Check offer is pending
        if (offer.Status != Domain.Enums.OfferStatus.Pending)
        {
            // Any status other than Pending is refused.
            _logger.LogWarning("Cannot reject offer {OfferId} with status {Status}", command.OfferId, offer.Status);
            return false;
        }

        // Reject the offer
        offer.Reject(null);

        // Create notification for the offeror
        var notification = MarketplaceNotification.CreateOfferRejectedNotification(
            offer.OfferorId,
            offer.Listing.Title,
            offer.Id,
            offer.ListingId);

        // Reject is given null, so no reason is recorded; the notification goes to the offeror and
        // names the listing's title with the offer and listing ids.
        _context.MarketplaceNotifications.Add(notification);

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Rejected offer {OfferId} for listing {ListingId}",
            offer.Id, offer.ListingId);

        return true;
    }
}
