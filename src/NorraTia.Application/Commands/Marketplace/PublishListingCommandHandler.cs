/*
 * Publishes a marketplace listing owned by the current user. The handler loads the listing by id
 * and then requires a user context, that the user is the seller and that the listing is still a
 * draft, throwing InvalidOperationException for each failed check. Only then does it call Publish
 * with the requested expiry and save. It returns true on success and has no path that returns
 * false.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Marketplace;

public class PublishListingCommandHandler : ICommandHandler<PublishListingCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<PublishListingCommandHandler> _logger;

    public PublishListingCommandHandler(IApplicationDbContext context, ILogger<PublishListingCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(PublishListingCommand command, CancellationToken cancellationToken)
    {
        // The listing is loaded before the user check, so an unknown id is reported even when
        // there is no user context.
        var listing = await _context.MarketplaceListings
            .FirstOrDefaultAsync(l => l.Id == command.ListingId, cancellationToken);

        if (listing == null)
        {
            _logger.LogWarning("Listing not found for publish: {ListingId}", command.ListingId);
            throw new InvalidOperationException("Listing not found");
        }

        var currentUserId = _context.CurrentUserId;
        if (currentUserId == null)
        {
            throw new InvalidOperationException("No user context");
        }

        // Only the seller can publish their own listing
        if (listing.SellerId != currentUserId.Value)
        {
            // Ownership is checked before status, so a non-owner gets the ownership error whatever
            // the listing's status is.
            _logger.LogWarning("User {UserId} attempted to publish listing {ListingId} owned by {SellerId}",
                currentUserId.Value, command.ListingId, listing.SellerId);
            throw new InvalidOperationException("You can only publish your own listings");
        }

        // Can only publish draft listings
        if (listing.Status != ListingStatus.Draft)
        {
            _logger.LogWarning("Attempted to publish non-draft listing: {ListingId} with status {Status}",
                command.ListingId, listing.Status);
            throw new InvalidOperationException("Only draft listings can be published");
        }

        // The change stays in memory until SaveChangesAsync below persists it.
        listing.Publish(command.ExpiresAt);

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Published listing {ListingId} by seller {SellerId}",
            listing.Id, listing.SellerId);

        return true;
    }
}
