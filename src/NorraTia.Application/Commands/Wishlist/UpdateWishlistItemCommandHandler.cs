/*
 * Loads one non-deleted wishlist item scoped to the command's organization and checks that a name
 * is present. It then applies details, priority and status, plus notes and an external link when
 * given, and saves once. Failures come back as a result with Success false and a message rather
 * than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Handler for UpdateWishlistItemCommand
/// </summary>
public class UpdateWishlistItemCommandHandler : ICommandHandler<UpdateWishlistItemCommand, UpdateWishlistItemResult>
{
    private readonly IApplicationDbContext _context;

    public UpdateWishlistItemCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UpdateWishlistItemResult> HandleAsync(UpdateWishlistItemCommand command, CancellationToken cancellationToken = default)
    {
        var wishlistItem = await _context.WishlistItems
            .FirstOrDefaultAsync(w => w.Id == command.Id && w.OrganizationId == command.OrganizationId && w.DeletedAt == null, cancellationToken);

        // The lookup runs before name validation, so a missing item with a blank name reports
        // "Wishlist item not found".
        if (wishlistItem == null)
        {
            return new UpdateWishlistItemResult
            {
                Success = false,
                ErrorMessage = "Wishlist item not found"
            };
        }

        // Validate
        if (string.IsNullOrWhiteSpace(command.Name))
        {
            return new UpdateWishlistItemResult
            {
                Success = false,
                ErrorMessage = "Name is required"
            };
        }

        // Update details
        wishlistItem.UpdateDetails(
            command.Name,
            command.Description,
            command.Manufacturer,
            command.ModelNumber,
            command.Scale,
            command.EstimatedPrice);

        wishlistItem.UpdatePriority(command.Priority);
        wishlistItem.UpdateStatus(command.Status);

        // Blank or whitespace notes skip UpdateNotes, so the item keeps its existing notes; this
        // command cannot clear them.
        if (!string.IsNullOrWhiteSpace(command.Notes))
        {
            wishlistItem.UpdateNotes(command.Notes);
        }

        // Same rule as for notes: a blank link is never passed to AddExternalLink.
        if (!string.IsNullOrWhiteSpace(command.ExternalLink))
        {
            wishlistItem.AddExternalLink(command.ExternalLink);
        }

        await _context.SaveChangesAsync(cancellationToken);

        return new UpdateWishlistItemResult { Success = true };
    }
}
