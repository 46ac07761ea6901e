/*
 * Soft-deletes a single wishlist item. The handler finds the item by its id and organization,
 * skipping items already deleted, and stamps its deletion time. It then loads the item's wishlist
 * with its items and calls RecalculateMetrics. A single SaveChangesAsync writes both changes.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to soft-delete a wishlist item
/// </summary>
public class DeleteWishlistItemCommand : ICommand<DeleteWishlistItemResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Taken from the command rather than the current user, and required to match the item's
    /// organization in the lookup.
    /// </summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result model for delete wishlist item operation
/// </summary>
public class DeleteWishlistItemResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only when the item is not found; left null on success.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteWishlistItemCommand
/// </summary>
public class DeleteWishlistItemCommandHandler : ICommandHandler<DeleteWishlistItemCommand, DeleteWishlistItemResult>
{
    private readonly IApplicationDbContext _context;

    public DeleteWishlistItemCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<DeleteWishlistItemResult> HandleAsync(DeleteWishlistItemCommand command, CancellationToken cancellationToken = default)
    {
        var wishlistItem = await _context.WishlistItems
            .FirstOrDefaultAsync(w => w.Id == command.Id && w.OrganizationId == command.OrganizationId && w.DeletedAt == null, cancellationToken);

        if (wishlistItem == null)
        {
            return new DeleteWishlistItemResult 
            { 
                Success = false, 
                ErrorMessage = "Wishlist item not found" 
            };
        }

        // Stamped before the wishlist is loaded, so the tracked item already carries its deletion
        // time when the wishlist's items are read for recalculation.
        wishlistItem.DeletedAt = DateTime.UtcNow;

        var wishlist = await _context.Wishlists
            .Include(w => w.Items)
            .FirstOrDefaultAsync(w => w.Id == wishlistItem.WishlistId && w.DeletedAt == null, cancellationToken);

        // If the parent wishlist is missing or already deleted, the item is still soft-deleted and
        // saved, and no metrics are recalculated.
        if (wishlist != null)
        {
            wishlist.RecalculateMetrics();
        }

        await _context.SaveChangesAsync(cancellationToken);

        return new DeleteWishlistItemResult
        {
            Success = true
        };
    }
}
