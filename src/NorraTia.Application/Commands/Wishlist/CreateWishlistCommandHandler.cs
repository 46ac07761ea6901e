/*
 * Creates a wishlist for an organization and marks it as the default only when the organization
 * has no live wishlists. It saves the wishlist and returns the new id. Any exception is logged and
 * returned as a failed result instead of being rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Handler for creating a new wishlist
/// </summary>
public class CreateWishlistCommandHandler : ICommandHandler<CreateWishlistCommand, WishlistOperationResultDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateWishlistCommandHandler> _logger;

    public CreateWishlistCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateWishlistCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<WishlistOperationResultDto> HandleAsync(CreateWishlistCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Creating wishlist '{Name}' for org {OrgId}, user {UserId}",
                command.Name, command.OrganizationId, command.UserId);

            // Only non-deleted wishlists count. For example, an organization whose wishlists are
            // all soft-deleted gets hasExisting false, so the new one becomes the default.
            var hasExisting = await _context.Wishlists
                .AnyAsync(w => w.OrganizationId == command.OrganizationId && w.DeletedAt == null, cancellationToken);
            var isDefault = !hasExisting;

            var wishlist = Domain.Entities.Wishlist.Create(
                organizationId: command.OrganizationId,
                userId: command.UserId,
                name: command.Name,
                isDefault: isDefault);

            // A blank or whitespace description is skipped.
            if (!string.IsNullOrWhiteSpace(command.Description))
            {
                wishlist.UpdateDescription(command.Description);
            }

            await _context.Wishlists.AddAsync(wishlist, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // Logged after the save, once the wishlist's id has been persisted.
            _logger.LogInformation(
                "Created wishlist {WishlistId} successfully",
                wishlist.Id);

            return new WishlistOperationResultDto
            {
                Success = true,
                WishlistId = wishlist.Id
            };
        }
        catch (Exception ex)
        {
            // The error text uses the inner exception's message when there is one and the outer
            // message otherwise, so the caller sees the underlying cause of a wrapped failure.
            _logger.LogError(ex,
                "Error creating wishlist '{Name}' for org {OrgId}, user {UserId}. Inner: {Inner}",
                command.Name, command.OrganizationId, command.UserId,
                ex.InnerException?.Message);
            return new WishlistOperationResultDto { Success = false, Error = ex.InnerException?.Message ?? ex.Message };
        }
    }
}
