/*
 * Marks a buyer's pending marketplace purchase as failed and notifies that buyer. The purchase is
 * located by listing, buyer and Pending status, not by the PurchaseId in the command. It returns
 * false when no such purchase exists. Otherwise it saves the status change and the notification
 * together and returns true.
 */
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Marketplace;

public class FailMarketplacePurchaseCommand : ICommand<bool>
{
    public Guid ListingId { get; set; }
    public Guid BuyerId { get; set; }
    public string PaymentIntentId { get; set; } = string.Empty;
    public Guid PurchaseId { get; set; }
}

public class FailMarketplacePurchaseCommandHandler : ICommandHandler<FailMarketplacePurchaseCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<FailMarketplacePurchaseCommandHandler> _logger;

    public FailMarketplacePurchaseCommandHandler(
        IApplicationDbContext context,
        ILogger<FailMarketplacePurchaseCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(FailMarketplacePurchaseCommand command, CancellationToken cancellationToken)
    {
        var purchase = await _context.MarketplacePurchases
            .Include(p => p.Listing)
            .FirstOrDefaultAsync(p =>
                p.ListingId == command.ListingId &&
                p.BuyerId == command.BuyerId &&
                p.Status == PurchaseStatus.Pending, cancellationToken);

        // A purchase that is no longer Pending is treated the same as a missing one. A repeated
        // call for the same failure therefore logs a warning and returns false.
        if (purchase == null)
        {
            _logger.LogWarning(
                "Purchase not found for listing {ListingId} and buyer {BuyerId}",
                command.ListingId, command.BuyerId);
            return false;
        }

        purchase.MarkAsFailed();
        // The notification carries command.PurchaseId, while the log below uses the loaded
        // purchase's own Id.
        var notification = MarketplaceNotification.CreatePaymentFailedNotification(
            command.BuyerId,
            purchase.Listing.Title,
            command.PurchaseId,
            purchase.ListingId);
        _context.MarketplaceNotifications.Add(notification);
        // One save persists both the failed status and the buyer notification.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogWarning(
            "Marketplace purchase {PurchaseId} failed for listing {ListingId}",
            purchase.Id, command.ListingId);

        return true;
    }
}
