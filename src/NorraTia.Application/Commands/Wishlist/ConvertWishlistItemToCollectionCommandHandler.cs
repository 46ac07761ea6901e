/*
 * Turns a wishlist item into an owned collection item. The subscription quota is checked first.
 * Then the live wishlist item is loaded for the organization and refused if it is already linked.
 * A RollingStock is built with fallback values, the optional fields are copied onto it, and the
 * new entity and the wishlist item's link are saved in one call. Each refusal comes back as a
 * failed result rather than an exception.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Handler that converts a wishlist item to a collection item.
/// Creates a new RollingStock from the wishlist item data and links them.
/// </summary>
public class ConvertWishlistItemToCollectionCommandHandler : ICommandHandler<ConvertWishlistItemToCollectionCommand, ConvertWishlistItemToCollectionResult>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Used only for the inventory quota check at the start of HandleAsync.
    /// </summary>
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;

    public ConvertWishlistItemToCollectionCommandHandler(IApplicationDbContext context, ISubscriptionEnforcementService subscriptionEnforcement)
    {
        _context = context;
        _subscriptionEnforcement = subscriptionEnforcement;
    }

    public async Task<ConvertWishlistItemToCollectionResult> HandleAsync(ConvertWishlistItemToCollectionCommand command, CancellationToken cancellationToken = default)
    {
        // Check inventory quota before converting
        var quotaCheck = await _subscriptionEnforcement.CanAddInventoryItemAsync(command.OrganizationId, cancellationToken);
        // The quota check runs before the item lookup, so a denied organization gets the quota
        // error even for an unknown item id. A null DenialReason falls back to a fixed message.
        if (!quotaCheck.IsAllowed)
        {
            return new ConvertWishlistItemToCollectionResult
            {
                Success = false,
                ErrorMessage = quotaCheck.DenialReason ?? "You have reached your plan's item limit",
                QuotaExceeded = true,
                SuggestedUpgradeTier = quotaCheck.SuggestedUpgradeTier
            };
        }

        // Get wishlist item
        var wishlistItem = await _context.WishlistItems
            .FirstOrDefaultAsync(w => w.Id == command.WishlistItemId
                && w.OrganizationId == command.OrganizationId
                && w.DeletedAt == null, cancellationToken);

        if (wishlistItem == null)
        {
            return new ConvertWishlistItemToCollectionResult
            {
                Success = false,
                ErrorMessage = "Wishlist item not found"
            };
        }

        // Check if already converted
        if (wishlistItem.CollectionItemId.HasValue)
        {
            // A set CollectionItemId marks the item as already converted, so stopping here keeps
            // one wishlist item from producing a second RollingStock.
            return new ConvertWishlistItemToCollectionResult
            {
                Success = false,
                ErrorMessage = "Wishlist item has already been converted to a collection item"
            };
        }

        // Map wishlist item data to RollingStock
        var scale = wishlistItem.Scale ?? "HO";
        // Road has no wishlist counterpart, so it is always empty. Missing Scale and Manufacturer
        // fall back to "HO" and "Unknown", and the type is always TrainSet. For example, an item
        // with null Scale and Manufacturer becomes an HO TrainSet made by "Unknown".
        var road = "";
        var manufacturer = wishlistItem.Manufacturer ?? "Unknown";
        var rollingStockType = RollingStockType.TrainSet;

        // Create RollingStock
        var inventoryItem = Domain.Entities.RollingStock.Create(
            organizationId: command.OrganizationId,
            road: road,
            manufacturer: manufacturer,
            type: rollingStockType,
            scale: scale,
            modelNumber: wishlistItem.ModelNumber,
            era: RailroadEra.Unlisted
        );

        // Update additional fields if available
        if (!string.IsNullOrWhiteSpace(wishlistItem.Name))
        {
            // The name is applied only when non-blank; otherwise the RollingStock keeps whatever
            // Create set.
            inventoryItem.SetName(wishlistItem.Name);
        }

        if (!string.IsNullOrWhiteSpace(wishlistItem.Description))
        {
            // The wishlist description is stored as the RollingStock's notes.
            inventoryItem.UpdateNotes(wishlistItem.Description);
        }

        // This runs when at least one of the two values is non-blank and passes both raw wishlist
        // values, so one of them may be null.
        if (!string.IsNullOrWhiteSpace(wishlistItem.Manufacturer) || !string.IsNullOrWhiteSpace(wishlistItem.ModelNumber))
        {
            inventoryItem.UpdateTechnicalSpecs(
                manufacturer: wishlistItem.Manufacturer,
                modelNumber: wishlistItem.ModelNumber
            );
        }

        // If user provided purchase details, use them
        if (command.PurchasePrice.HasValue)
        {
            // Purchase info is set only when a price is given, and a missing date becomes the
            // current UTC time. A date sent without a price is ignored.
            inventoryItem.UpdatePurchaseInfo(
                purchasePrice: command.PurchasePrice.Value,
                purchaseDate: command.PurchaseDate ?? DateTime.UtcNow
            );
        }

        // Add to database
        await _context.RollingStocks.AddAsync(inventoryItem, cancellationToken);

        // Link wishlist item to collection item
        wishlistItem.LinkToCollectionItem(inventoryItem.Id);

        // One save writes both the new RollingStock and the wishlist item's link, which uses
        // inventoryItem.Id before this call.
        await _context.SaveChangesAsync(cancellationToken);

        // The returned id is the same one now stored on the wishlist item.
        return new ConvertWishlistItemToCollectionResult
        {
            Success = true,
            CollectionItemId = inventoryItem.Id
        };
    }
}
