/*
 * Renames a wishlist that belongs to the current user's organization and can also replace its
 * description. Failures come back as a result DTO with an error message instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class RenameWishlistCommand : ICommand<WishlistOperationResultDto>
{
    public Guid WishlistId { get; set; }
    public string NewName { get; set; } = string.Empty;
    public string? NewDescription { get; set; }
}

public class RenameWishlistCommandHandler : ICommandHandler<RenameWishlistCommand, WishlistOperationResultDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public RenameWishlistCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<WishlistOperationResultDto> HandleAsync(RenameWishlistCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Scoping the lookup to the current user's organization means a wishlist from another
            // organization, or a soft-deleted one, is reported as not found and left unchanged.
            var organizationId = _currentUserService.OrganizationId;

            var wishlist = await _context.Wishlists
                .FirstOrDefaultAsync(w => w.Id == command.WishlistId && w.OrganizationId == organizationId && w.DeletedAt == null, cancellationToken);

            if (wishlist == null)
            {
                return new WishlistOperationResultDto { Success = false, Error = "Wishlist not found" };
            }

            wishlist.Rename(command.NewName);

            // A null NewDescription keeps the existing description. Any non-null value, including
            // an empty string, is passed to UpdateDescription.
            if (command.NewDescription != null)
            {
                wishlist.UpdateDescription(command.NewDescription);
            }

            // Both changes are saved together in a single call, and only after both domain methods
            // have run.
            await _context.SaveChangesAsync(cancellationToken);

            return new WishlistOperationResultDto { Success = true, WishlistId = wishlist.Id };
        }
        catch (Exception ex)
        {
            // An exception from the domain methods or from the save becomes a failed result
            // carrying the exception message.
            return new WishlistOperationResultDto { Success = false, Error = ex.Message };
        }
    }
}
