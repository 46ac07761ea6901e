/*
 * Looks up a wishlist item by id within the command's organization, skipping soft-deleted rows,
 * then calls Unclaim on it and saves. A missing item comes back as a successful outer Result whose
 * inner Success is false with a "Wishlist item not found" message, so callers must check the inner
 * flag as well as the outer Result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Handler for UnclaimWishlistItemCommand
/// </summary>
public class UnclaimWishlistItemCommandHandler : ICommandHandler<UnclaimWishlistItemCommand, Common.Result<UnclaimWishlistItemResult>>
{
    private readonly IApplicationDbContext _context;

    public UnclaimWishlistItemCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Common.Result<UnclaimWishlistItemResult>> HandleAsync(UnclaimWishlistItemCommand command, CancellationToken cancellationToken = default)
    {
        var wishlistItem = await _context.WishlistItems
            .FirstOrDefaultAsync(w => w.Id == command.WishlistItemId && w.OrganizationId == command.OrganizationId && w.DeletedAt == null, cancellationToken);

        if (wishlistItem == null)
        {
            return Common.Result<UnclaimWishlistItemResult>.Success(new UnclaimWishlistItemResult
            {
                Success = false,
                ErrorMessage = "Wishlist item not found"
            });
        }

        // Unclaim changes the tracked entity, and the save on the next line persists that change.
        wishlistItem.Unclaim();
        await _context.SaveChangesAsync(cancellationToken);

        return Common.Result<UnclaimWishlistItemResult>.Success(new UnclaimWishlistItemResult { Success = true });
    }
}
