/*
 * Records carrier tracking for a paid marketplace purchase and notifies the buyer. The handler
 * throws only when there is no user context. Otherwise it loads the purchase with its listing and
 * buyer, then returns false with a warning if the purchase is missing, the caller is not the
 * listing's seller, the purchase is not Paid, or it uses local pickup. When all checks pass, it
 * updates the shipping info, adds a shipping notification carrying the tracking number, and saves
 * both in one call.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Marketplace;

public class UpdateListingShippingCommand : ICommand<bool>
{
    public Guid PurchaseId { get; set; }
    /// <summary>
    /// Both tracking fields default to empty strings and are passed on exactly as given.
    /// </summary>
    public string TrackingNumber { get; set; } = string.Empty;
    public string TrackingCarrier { get; set; } = string.Empty;
}

public class UpdateListingShippingCommandHandler : ICommandHandler<UpdateListingShippingCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateListingShippingCommandHandler> _logger;

    public UpdateListingShippingCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateListingShippingCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(UpdateListingShippingCommand command, CancellationToken cancellationToken)
    {
        // The user is resolved before any query, so a missing user context throws even for an
        // unknown purchase.
        var currentUserId = _context.CurrentUserId
            ?? throw new InvalidOperationException("No user context");

        // Find the purchase
        var purchase = await _context.MarketplacePurchases
            .Include(p => p.Listing)
            .Include(p => p.Buyer)
            .FirstOrDefaultAsync(p => p.Id == command.PurchaseId, cancellationToken);

        // The listing is included in the query above because the seller check and the notification
        // title both read purchase.Listing.
        if (purchase == null)
        {
            _logger.LogWarning("Purchase {PurchaseId} not found", command.PurchaseId);
            return false;
        }

        // Only the seller can add tracking info
        if (purchase.Listing.SellerId != currentUserId)
        {
            _logger.LogWarning("User {UserId} attempted to update shipping for purchase {PurchaseId} but is not the seller",
                currentUserId, command.PurchaseId);
            return false;
        }

        // Must be in Paid status
        if (purchase.Status != Domain.Enums.PurchaseStatus.Paid)
        {
            _logger.LogWarning("Cannot update shipping for purchase {PurchaseId} with status {Status}",
                command.PurchaseId, purchase.Status);
            return false;
        }

        // Local pickup transactions don't need shipping updates
        if (purchase.UseLocalPickup)
        {
            // Status is checked first, so a local-pickup purchase that is not yet Paid is refused
            // with the status warning instead of this one.
            _logger.LogWarning("Cannot add tracking to local pickup purchase {PurchaseId}", command.PurchaseId);
            return false;
        }

        // Update shipping info
        purchase.UpdateShippingInfo(command.TrackingNumber, command.TrackingCarrier);

        // Create notification for the buyer
        var notification = MarketplaceNotification.CreateShippingNotification(
            purchase.BuyerId,
            purchase.Listing.Title,
            purchase.Id,
            purchase.ListingId,
            command.TrackingNumber);

        // The notification is only added here; the single SaveChangesAsync below writes it
        // together with the shipping update.
        _context.MarketplaceNotifications.Add(notification);

        await _context.SaveChangesAsync(cancellationToken);

        // The log carries the carrier and tracking number as they arrived in the command.
        _logger.LogInformation(
            "Updated shipping info for purchase {PurchaseId}: {Carrier} {TrackingNumber}",
            purchase.Id, command.TrackingCarrier, command.TrackingNumber);

        return true;
    }
}
