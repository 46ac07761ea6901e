/*
 * Soft-deletes one wishlist of the current user's organization. It refuses when the wishlist is
 * not found or is the default one. Its live items are then either soft-deleted or moved to the
 * organization's default wishlist, whose item count and total value are raised to match. Every
 * change is written by a single SaveChangesAsync at the end, and any exception is returned as a
 * failed result instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command handler for deleting a wishlist
/// </summary>
public class DeleteWishlistCommandHandler : ICommandHandler<DeleteWishlistCommand, WishlistOperationResultDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public DeleteWishlistCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<WishlistOperationResultDto> HandleAsync(DeleteWishlistCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // The organization comes from the current user, not the command, so only wishlists of
            // the caller's organization can match.
            var organizationId = _currentUserService.OrganizationId;

            var wishlist = await _context.Wishlists
                .FirstOrDefaultAsync(w => w.Id == command.WishlistId && w.OrganizationId == organizationId && w.DeletedAt == null, cancellationToken);

            if (wishlist == null)
            {
                return new WishlistOperationResultDto { Success = false, Error = "Wishlist not found" };
            }

            // The default wishlist is where items are moved when a wishlist is deleted, so it
            // cannot be deleted itself.
            if (wishlist.IsDefault)
            {
                return new WishlistOperationResultDto { Success = false, Error = "Cannot delete default wishlist. Create another wishlist and make it default first." };
            }

            // Loaded before the branch because both paths act on the same set of live items.
            var items = await _context.WishlistItems
                .Where(i => i.WishlistId == command.WishlistId && i.DeletedAt == null)
                .ToListAsync(cancellationToken);

            if (command.DeleteItems)
            {
                // Soft delete all items
                foreach (var item in items)
                {
                    item.DeletedAt = DateTime.UtcNow;
                }
            }
            else
            {
                // Move items to default wishlist
                var defaultWishlist = await _context.Wishlists
                    .FirstOrDefaultAsync(w => w.OrganizationId == organizationId && w.IsDefault && w.DeletedAt == null, cancellationToken);

                if (defaultWishlist != null)
                {
                    foreach (var item in items)
                    {
                        item.AssignToWishlist(defaultWishlist.Id);
                    }
                    // Example: a default wishlist with 5 items receives 3 priced 10, null and 20;
                    // the count becomes 8 and the value rises by 30, since null prices and a null
                    // total count as 0.
                    defaultWishlist.UpdateItemCount(defaultWishlist.ItemCount + items.Count);
                    var totalValue = items.Sum(i => i.EstimatedPrice ?? 0);
                    defaultWishlist.UpdateTotalValue((defaultWishlist.TotalValue ?? 0) + totalValue);
                }
            }

            // The wishlist is soft-deleted by timestamp, not removed; it is saved together with
            // the item changes in one call, so nothing is written if an earlier step throws.
            wishlist.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            return new WishlistOperationResultDto { Success = true, WishlistId = command.WishlistId };
        }
        catch (Exception ex)
        {
            // Failures, including database errors, reach the caller only as this result's Error
            // text.
            return new WishlistOperationResultDto { Success = false, Error = ex.Message };
        }
    }
}
