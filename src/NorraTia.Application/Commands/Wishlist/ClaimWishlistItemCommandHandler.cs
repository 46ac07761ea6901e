/*
 * Claims a wishlist item for a signed-in user. The handler loads the item scoped to the command's
 * organization, calls Claim with the user id and saves. Refusals return Success = false inside a
 * successful Result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.Wishlist;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class ClaimWishlistItemCommandHandler : ICommandHandler<ClaimWishlistItemCommand, Common.Result<ClaimWishlistItemResult>>
{
    private readonly IApplicationDbContext _context;

    public ClaimWishlistItemCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Common.Result<ClaimWishlistItemResult>> HandleAsync(ClaimWishlistItemCommand command, CancellationToken cancellationToken = default)
    {
        // The item must match both the id and the command's organization and must not be
        // soft-deleted. Unlike the anonymous handler, this query keeps the context's normal query
        // filters.
        var item = await _context.WishlistItems
            .FirstOrDefaultAsync(w => w.Id == command.WishlistItemId
                && w.OrganizationId == command.OrganizationId
                && w.DeletedAt == null, cancellationToken);

        // A missing item is a business refusal, not a failed Result.
        if (item == null)
        {
            return Common.Result<ClaimWishlistItemResult>.Success(new ClaimWishlistItemResult
            {
                Success = false,
                ErrorMessage = "Wishlist item not found"
            });
        }

        try
        {
            item.Claim(command.UserId);
            await _context.SaveChangesAsync(cancellationToken);

            return Common.Result<ClaimWishlistItemResult>.Success(new ClaimWishlistItemResult { Success = true });
        }
        catch (InvalidOperationException ex)
        {
            return Common.Result<ClaimWishlistItemResult>.Success(new ClaimWishlistItemResult
            {
                Success = false,
                ErrorMessage = ex.Message
            });
        }
    }
}
