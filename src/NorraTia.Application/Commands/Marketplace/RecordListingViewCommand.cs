/*
 * Counts a view on a marketplace listing: the handler loads the listing by id, calls RecordView on
 * it and saves, returning false instead of throwing when no listing has that id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

public class RecordListingViewCommand : ICommand<bool>
{
    public Guid ListingId { get; set; }
}

public class RecordListingViewCommandHandler : ICommandHandler<RecordListingViewCommand, bool>
{
    private readonly IApplicationDbContext _context;

    public RecordListingViewCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<bool> HandleAsync(RecordListingViewCommand command, CancellationToken cancellationToken)
    {
        var listing = await _context.MarketplaceListings
            .FirstOrDefaultAsync(l => l.Id == command.ListingId, cancellationToken);

        if (listing == null)
        {
            return false;
        }

        // No user or ownership check is made here, so any caller's view is counted.
        listing.RecordView();

        await _context.SaveChangesAsync(cancellationToken);

        return true;
    }
}
