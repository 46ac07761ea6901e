/*
 * Completes a pending marketplace purchase after payment. It loads the buyer's pending purchase
 * with its listing, rolling stock and seller, marks the purchase completed and the listing sold,
 * then applies the requested post-sale action to the listed rolling stock. Next it groups similar
 * active stock in the listing's organization under one parent, queues one notification each for
 * seller and buyer, and writes everything in a single SaveChangesAsync call. When no pending
 * purchase matches, it returns false before changing anything.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Handler for completing a marketplace purchase after successful payment.
/// </summary>
public class CompleteMarketplacePurchaseCommandHandler
    : ICommandHandler<CompleteMarketplacePurchaseCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CompleteMarketplacePurchaseCommandHandler> _logger;

    public CompleteMarketplacePurchaseCommandHandler(
        IApplicationDbContext context,
        ILogger<CompleteMarketplacePurchaseCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(
        CompleteMarketplacePurchaseCommand command,
        CancellationToken cancellationToken)
    {
        // Find the pending purchase (include listing with rolling stock and seller for post-purchase transform)
        var purchase = await _context.MarketplacePurchases
            .Include(p => p.Listing)
                .ThenInclude(l => l.RollingStock)
            .Include(p => p.Listing.Seller)
            .FirstOrDefaultAsync(p =>
                p.ListingId == command.ListingId &&
                p.BuyerId == command.BuyerId &&
                p.Status == PurchaseStatus.Pending,
                cancellationToken);

        // Nothing has been modified yet at this point, so returning false leaves the context
        // untouched.
        if (purchase is null)
        {
            _logger.LogWarning(
                "Purchase not found for listing {ListingId} and buyer {BuyerId}",
                command.ListingId, command.BuyerId);
            return false;
        }

        // Update purchase status
        purchase.MarkAsCompleted();

        // Mark listing as sold
        purchase.Listing.MarkAsSold(
            command.BuyerId,
            (int)purchase.TotalAmountCents,
            command.PaymentIntentId);

        // ===== Post-purchase inventory transform =====
        var action = command.Action ?? PostSaleAction.ClearOnly;
        var rollingStock = purchase.Listing.RollingStock;

        if (rollingStock is not null)
        {
            switch (action)
            {
                case PostSaleAction.ClearOnly:
                    rollingStock.Deactivate();
                    rollingStock.ClearMarketplaceListing();
                    break;
                case PostSaleAction.TransferAndClear:
                    var buyer = await _context.Users
                        .Include(u => u.Memberships)
                            .ThenInclude(om => om.Organization)
                        .FirstOrDefaultAsync(u => u.Id == command.BuyerId, cancellationToken);

                    // The buyer's primary membership wins; otherwise the first membership is used.
                    // With no buyer or no memberships this stays null, and the else branch below
                    // treats the sale like ClearOnly and logs a warning.
                    var buyerOrgId = buyer?.Memberships.FirstOrDefault(om => om.IsPrimary)?.OrganizationId
                        ?? buyer?.Memberships.FirstOrDefault()?.OrganizationId;

                    if (buyer is not null && buyerOrgId is not null)
                    {
                        rollingStock.TransferOwnership(buyerOrgId.Value);
                        rollingStock.Activate();
                        rollingStock.ClearMarketplaceListing();
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Cannot transfer ownership for listing {ListingId}: buyer account or organization not found",
                            command.ListingId);
                        rollingStock.Deactivate();
                        rollingStock.ClearMarketplaceListing();
                    }
                    break;
                case PostSaleAction.PermanentlyRemove:
                    rollingStock.Deactivate();
                    // Setting DeletedAt takes the item out of queries that filter on DeletedAt ==
                    // null, including the duplicate search below.
                    rollingStock.DeletedAt = DateTime.UtcNow;
                    rollingStock.ClearMarketplaceListing();
                    break;
            }
        }

        // Run duplicate detection for the listing's organization
        if (rollingStock is not null && !rollingStock.IsDuplicate)
        {
            // The search runs in the listing's organization, not the buyer's, even after a
            // transfer. For example, a reporting mark of " abc " becomes "ABC", and a null road
            // name becomes "Unknown".
            var orgIdForDuplicateCheck = purchase.Listing.OrganizationId;
            var normalizedReportingMark = (rollingStock.ReportingMark ?? string.Empty).Trim().ToUpperInvariant();
            var normalizedRoadNumber = rollingStock.RoadNumber;
            var normalizedRoadName = (rollingStock.RoadName ?? "Unknown").Trim();

            var type = rollingStock.Type;
            var scale = rollingStock.Scale;
            var query = _context.RollingStocks
                .Where(r =>
                    r.OrganizationId == orgIdForDuplicateCheck &&
                    r.Type == type &&
                    r.Scale == scale &&
                    (r.RoadNumber == normalizedRoadNumber || (r.RoadNumber == null && normalizedRoadNumber == null)) &&
                    r.Id != rollingStock.Id &&
                    r.DeletedAt == null &&
                    r.IsActive);

            // With a reporting mark, only the mark must match. Without one, candidates must have
            // an empty mark and the same trimmed road name.
            if (!string.IsNullOrWhiteSpace(normalizedReportingMark))
            {
                query = query.Where(r => r.ReportingMark == normalizedReportingMark);
            }
            else
            {
                query = query.Where(r => r.ReportingMark == string.Empty && r.RoadName == normalizedRoadName);
            }

            // Results are sorted by CreatedAt, so the oldest similar item becomes the parent. The
            // sold item is excluded by the Id filter, so it is neither parent nor duplicate.
            var similarStock = await query
                .OrderBy(r => r.CreatedAt)
                .ToListAsync(cancellationToken);

            if (similarStock.Any())
            {
                var parent = similarStock.First();
                parent.MarkAsParent();

                // Each remaining match is pointed at the parent's Id; with a single match only
                // MarkAsParent runs.
                foreach (var child in similarStock.Skip(1))
                {
                    child.MarkAsDuplicate(parent.Id);
                }
            }
        }

        // Create notifications
        var sellerNotification = MarketplaceNotification.CreateSaleNotification(
            purchase.Listing.SellerId,
            purchase.Listing.Title,
            command.PurchaseId,
            purchase.ListingId);
        // The seller's sale notice and the buyer's purchase notice share the command's PurchaseId
        // and the listing Id.
        _context.MarketplaceNotifications.Add(sellerNotification);

        var buyerNotification = MarketplaceNotification.CreatePurchaseNotification(
            command.BuyerId,
            purchase.Listing.Title,
            command.PurchaseId,
            purchase.ListingId);
        _context.MarketplaceNotifications.Add(buyerNotification);

        // The purchase, listing, stock, duplicate marks and both notifications are only staged
        // until this call writes them together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Completed marketplace purchase {PurchaseId} for listing {ListingId}",
            purchase.Id, command.ListingId);

        return true;
    }
}
