/*
 * Defines the command for making an offer on a marketplace listing, and the handler that
 * validates, stores and announces it. The handler loads the listing together with its offers. It
 * rejects a missing or non-active listing, an offer on the buyer's own listing, and a second
 * pending offer from the same buyer, throwing InvalidOperationException each time. It then creates
 * an offer that expires after 48 hours and saves it. A separate second save adds a notification to
 * the seller, so the offer is already stored before the notification is written.
 */
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Marketplace;

public class CreateMarketplaceOfferCommand : ICommand<Guid>, ITrackedCommand
{
    public Guid ListingId { get; set; }
    public int OfferAmountCents { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// This fixed code is what the command exposes through ITrackedCommand.
    /// </summary>
    public string OperationCode => "MKT_OFFER";
}

public class CreateMarketplaceOfferCommandHandler : ICommandHandler<CreateMarketplaceOfferCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateMarketplaceOfferCommandHandler> _logger;

    public CreateMarketplaceOfferCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateMarketplaceOfferCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Guid> HandleAsync(CreateMarketplaceOfferCommand command, CancellationToken cancellationToken)
    {
        // Load the listing
        var listing = await _context.MarketplaceListings
            .Include(l => l.Offers)
            .FirstOrDefaultAsync(l => l.Id == command.ListingId, cancellationToken);

        // Absence and a non-active status are reported as separate errors, but both throw rather
        // than return.
        if (listing == null)
            throw new InvalidOperationException("Listing not found");

        if (listing.Status != ListingStatus.Active)
            throw new InvalidOperationException("Listing is not active");

        if (_context.CurrentUserId == null)
            throw new InvalidOperationException("No user context");

        var buyerId = _context.CurrentUserId.Value;

        // Comparing the seller with the current user blocks offers on one's own listing.
        if (listing.SellerId == buyerId)
            throw new InvalidOperationException("Cannot make an offer on your own listing");

        // Check for existing pending offer from this buyer
        var existingOffer = listing.Offers.FirstOrDefault(o =>
            o.OfferorId == buyerId && o.Status == OfferStatus.Pending);

        // This check uses the Offers collection loaded by Include. Only Pending offers count, so a
        // buyer whose earlier offer is in another status can offer again.
        if (existingOffer != null)
            throw new InvalidOperationException("You already have a pending offer on this listing");

        if (_context.CurrentTenantId == null)
            throw new InvalidOperationException("No organization context");

        var organizationId = _context.CurrentTenantId.Value;

        // The expiry is fixed at 48 hours here, not taken from the command.
        var offer = MarketplaceOffer.Create(
            organizationId,
            listing.Id,
            buyerId,
            command.OfferAmountCents,
            command.Message,
            expirationHours: 48);

        _context.MarketplaceOffers.Add(offer);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created offer {OfferId} for listing {ListingId} from buyer {BuyerId}",
            offer.Id,
            listing.Id,
            buyerId);

        // Send notification to seller about new offer
        var notification = MarketplaceNotification.CreateNewOffer(
            listing.SellerId,
            listing.Title,
            offer.Id,
            listing.Id);
        _context.MarketplaceNotifications.Add(notification);
        // This second save writes only the notification, after the offer is already persisted and
        // logged.
        await _context.SaveChangesAsync(cancellationToken);

        return offer.Id;
    }
}
