/*
 * Applies a chosen post-sale step to one rolling stock item and persists it with a single
 * SaveChangesAsync call. The handler loads the item by id, then branches on the action. Removal
 * deactivates the item. Deletion also stamps a soft-delete time. Transfer looks up the latest sold
 * marketplace listing, its buyer and that buyer's organization, and moves ownership there. Every
 * branch also clears the item's marketplace listing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class ApplyPostSaleActionCommandHandler : ICommandHandler<ApplyPostSaleActionCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ApplyPostSaleActionCommandHandler> _logger;

    public ApplyPostSaleActionCommandHandler(IApplicationDbContext context, ILogger<ApplyPostSaleActionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns false without saving when no item matches. An Action value that no case handles
    /// leaves the item unchanged but still saves and returns true.
    /// </summary>
    public async Task<bool> HandleAsync(ApplyPostSaleActionCommand command, CancellationToken cancellationToken = default)
    {
        var item = await _context.RollingStocks
            .FirstOrDefaultAsync(r => r.Id == command.RollingStockId, cancellationToken);

        if (item is null)
        {
            _logger.LogWarning("RollingStock {Id} not found for post-sale action", command.RollingStockId);
            return false;
        }

        switch (command.Action)
        {
            case PostSaleAction.RemoveFromInventory:
                item.Deactivate();
                item.ClearMarketplaceListing();
                break;

            case PostSaleAction.TransferToBuyer:
                // Find the buyer from the marketplace listing
                var soldListing = await _context.MarketplaceListings
                    .Where(l => l.RollingStockId == item.Id && l.Status == ListingStatus.Sold)
                    .OrderByDescending(l => l.UpdatedAt ?? l.CreatedAt)
                    .FirstOrDefaultAsync(cancellationToken);

                // The ordering falls back to CreatedAt when UpdatedAt is null, so the most
                // recently touched sold listing is chosen. A missing listing, or one with no
                // BuyerId, takes the else branch below.
                if (soldListing?.BuyerId is not null)
                {
                    var buyer = await _context.Users
                        .Include(u => u.Memberships)
                        .FirstOrDefaultAsync(u => u.Id == soldListing.BuyerId, cancellationToken);

                    // Prefers the buyer's primary membership and otherwise takes the first
                    // membership. A missing buyer or a buyer with no memberships yields null,
                    // which sends the item to the deactivate branch.
                    var buyerOrgId = buyer?.Memberships.FirstOrDefault(om => om.IsPrimary)?.OrganizationId
                                     ?? buyer?.Memberships.FirstOrDefault()?.OrganizationId;

                    if (buyer is not null && buyerOrgId.HasValue)
                    {
                        // Ownership moves to the buyer's organization and the item is made active
                        // again instead of being deactivated.
                        item.TransferOwnership(buyerOrgId.Value);
                        item.Activate();
                        item.ClearMarketplaceListing();
                    }
                    else
                    {
                        _logger.LogWarning("Could not resolve buyer organization for TransferToBuyer on item {Id}", item.Id);
                        item.Deactivate();
                        item.ClearMarketplaceListing();
                    }
                }
                else
                {
                    // Without a resolvable buyer, the transfer ends with the same outcome as
                    // RemoveFromInventory, plus a logged warning.
                    _logger.LogWarning("Could not resolve buyer organization for TransferToBuyer on item {Id}", item.Id);
                    item.Deactivate();
                    item.ClearMarketplaceListing();
                }
                break;

            case PostSaleAction.DeleteFromCatalog:
                item.Deactivate();
                // Unlike RemoveFromInventory, this soft-deletes by stamping DeletedAt in UTC; the
                // row is not removed here.
                item.DeletedAt = DateTime.UtcNow;
                item.ClearMarketplaceListing();
                break;
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Applied post-sale action {Action} to item {Id}", command.Action, item.Id);
        return true;
    }
}
