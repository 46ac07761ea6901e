/*
 * Lets a seller move their own listing to Active, Cancelled or Expired through the matching domain
 * method, and rejects every other target status. The handler loads the listing, requires a user
 * context and seller ownership, then picks the transition in a switch. A missing listing, a
 * missing user or a disallowed target throws InvalidOperationException, while a non-owner gets
 * UnauthorizedAccessException. On success it saves, logs the old and new status and returns true.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Marketplace;

public class UpdateListingStatusCommand : ICommand<bool>
{
    public Guid ListingId { get; set; }
    public ListingStatus NewStatus { get; set; }
    public string? Reason { get; set; }
}

public class UpdateListingStatusCommandHandler : ICommandHandler<UpdateListingStatusCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateListingStatusCommandHandler> _logger;

    public UpdateListingStatusCommandHandler(IApplicationDbContext context, ILogger<UpdateListingStatusCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(UpdateListingStatusCommand command, CancellationToken cancellationToken)
    {
        var listing = await _context.MarketplaceListings
            .FirstOrDefaultAsync(l => l.Id == command.ListingId, cancellationToken);

        if (listing == null)
        {
            throw new InvalidOperationException("Listing not found");
        }

        var currentUserId = _context.CurrentUserId;
        if (currentUserId == null)
        {
            throw new InvalidOperationException("No user context");
        }

        // Only the seller can update their listing
        if (listing.SellerId != currentUserId.Value)
        {
            throw new UnauthorizedAccessException("You can only update your own listings");
        }

        // Captured before the switch so the log reports the status the listing had before the
        // transition.
        var oldStatus = listing.Status;

        switch (command.NewStatus)
        {
            case ListingStatus.Active:
                // Active is reachable only from Draft, and Publish is called here with no expiry
                // argument.
                if (listing.Status != ListingStatus.Draft)
                {
                    throw new InvalidOperationException("Only draft listings can be published");
                }
                listing.Publish();
                break;
            // Cancelled and Expired have no status precondition in this handler; Cancel gets null
            // as its first argument followed by the command's Reason.
            case ListingStatus.Cancelled:
                listing.Cancel(null, command.Reason);
                break;
            case ListingStatus.Expired:
                listing.MarkAsExpired();
                break;
            default:
                // Every other value, Draft included, and any numeric value not defined in the enum
                // ends up here.
                throw new InvalidOperationException($"Cannot manually set status to {command.NewStatus}");
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Updated listing {ListingId} status from {OldStatus} to {NewStatus}",
            listing.Id, oldStatus, command.NewStatus);

        return true;
    }
}
