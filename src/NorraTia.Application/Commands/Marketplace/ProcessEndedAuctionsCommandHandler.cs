/*
 * Closes out auction listings whose end time has passed, one batch per call. It loads up to
 * BatchSize active, undeleted auctions with their undeleted bids. For each one it ends the
 * auction, settles bid statuses by outcome, saves, and then dispatches the domain events of the
 * listing and its bids. Each auction is saved on its own, so a failure in one is logged and
 * recorded without undoing auctions saved before it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

public class ProcessEndedAuctionsCommandHandler : ICommandHandler<ProcessEndedAuctionsCommand, Result<ProcessEndedAuctionsResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDomainEventDispatcher _eventDispatcher;
    private readonly ILogger<ProcessEndedAuctionsCommandHandler> _logger;

    public ProcessEndedAuctionsCommandHandler(
        IApplicationDbContext context,
        IDomainEventDispatcher eventDispatcher,
        ILogger<ProcessEndedAuctionsCommandHandler> logger)
    {
        _context = context;
        _eventDispatcher = eventDispatcher;
        _logger = logger;
    }

    public async Task<Result<ProcessEndedAuctionsResult>> HandleAsync(ProcessEndedAuctionsCommand command, CancellationToken cancellationToken)
    {
        // Tallies and per-auction entries build up here across the loop; failed auctions count in
        // Errors, not in TotalProcessed.
        var result = new ProcessEndedAuctionsResult();

        // The filtered Include loads only undeleted bids, so every bid step below ignores deleted
        // ones; Take limits how many ended auctions one call handles.
        try
        {
            // Find auctions that have ended
            var endedAuctions = await _context.MarketplaceListings
                .Include(l => l.Bids.Where(b => b.DeletedAt == null))
                .Where(l => l.Type == ListingType.Auction
                    && l.Status == ListingStatus.Active
                    && l.AuctionEndsAt.HasValue
                    && l.AuctionEndsAt.Value <= DateTime.UtcNow
                    && l.DeletedAt == null)
                .Take(command.BatchSize)
                .ToListAsync(cancellationToken);

            _logger.LogInformation("Found {Count} ended auctions to process", endedAuctions.Count);

            foreach (var auction in endedAuctions)
            {
                // Built before the inner try so the catch can still record the listing's id and
                // title when processing fails.
                var info = new ProcessedAuctionInfo
                {
                    ListingId = auction.Id,
                    Title = auction.Title
                };

                try
                {
                    // End the auction
                    auction.EndAuction();

                    // Determine outcome
                    if (auction.Status == ListingStatus.Sold && auction.CurrentBidderId.HasValue)
                    {
                        // The winner is the current high bidder's bid flagged IsWinningBid, taking
                        // the highest amount if several match; it is null if no such bid was
                        // loaded.
                        var winningBid = auction.Bids
                            .Where(b => b.BidderId == auction.CurrentBidderId!.Value && b.IsWinningBid)
                            .OrderByDescending(b => b.BidAmountCents)
                            .FirstOrDefault();

                        winningBid?.MarkAsWon();

                        // Mark other bids as outbid
                        foreach (var bid in auction.Bids.Where(b => b.Id != winningBid?.Id && b.Status == BidStatus.Active))
                        {
                            // If no winning bid was found, winningBid?.Id is null, the Id
                            // comparison holds for every bid, and all still-active bids become
                            // outbid.
                            bid.MarkAsOutbid();
                        }

                        info.Outcome = "Sold";
                        // Prices are kept in cents, so 12550 becomes 125.50m; a missing sale price
                        // leaves FinalPrice null.
                        info.FinalPrice = auction.SalePriceCents.HasValue ? auction.SalePriceCents.Value / 100m : null;
                        info.WinnerId = auction.BuyerId;
                        result.SuccessfulSales++;
                    }
                    else if (auction.BidCount > 0 && !auction.ReserveMet)
                    {
                        info.Outcome = "ReserveNotMet";
                        result.UnmetReserves++;

                        // All bids are cancelled when reserve not met
                        foreach (var bid in auction.Bids.Where(b => b.Status == BidStatus.Active))
                        {
                            bid.MarkAsCancelled();
                        }
                    }
                    else
                    {
                        // Any case the two branches above miss is counted here, including a
                        // listing with bids whose reserve was met but which did not end Sold with
                        // a current bidder.
                        info.Outcome = "NoBids";
                        result.NoBids++;
                    }

                    // Saving before dispatch means events go out only for changes that were
                    // persisted; a failed save skips dispatch and goes to the catch.
                    await _context.SaveChangesAsync(cancellationToken);

                    // Dispatch domain events
                    await _eventDispatcher.DispatchAsync(auction.DomainEvents, cancellationToken);
                    auction.ClearDomainEvents();

                    // Every loaded bid is dispatched, not only those whose status changed above.
                    foreach (var bid in auction.Bids)
                    {
                        await _eventDispatcher.DispatchAsync(bid.DomainEvents, cancellationToken);
                        bid.ClearDomainEvents();
                    }

                    result.TotalProcessed++;

                    // Record processed auction
                    result.ProcessedAuctions.Add(info);

                    _logger.LogInformation("Processed auction {ListingId}: {Outcome}, Final Price: {Price}",
                        auction.Id, info.Outcome, info.FinalPrice);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing auction {ListingId}", auction.Id);
                    // Earlier auctions are already saved, so the pending changes belong to this auction;
                    // they are dropped so later saves in the batch do not carry them.
                    _context.DiscardPendingChanges();
                    info.Outcome = "Error";
                    info.Error = ex.Message;
                    result.Errors++;
                    // Failed auctions still get an entry carrying the exception message, so the
                    // list covers every auction attempted.
                    result.ProcessedAuctions.Add(info);
                }
            }

            _logger.LogInformation(
                "Auction processing complete. Total: {Total}, Sales: {Sales}, NoReserve: {NoReserve}, NoBids: {NoBids}, Errors: {Errors}",
                result.TotalProcessed,
                result.SuccessfulSales,
                result.UnmetReserves,
                result.NoBids,
                result.Errors);

            return Result<ProcessEndedAuctionsResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Transient SQL failures are retried by the next scheduled cycle,
            // so they are logged as warnings rather than errors.
            if (TransientSqlDetector.IsTransient(ex))
            {
                _logger.LogWarning("Auction processing hit transient SQL error (will retry next cycle): {Message}", ex.Message);
            }
            else
            {
                _logger.LogError(ex, "Error processing ended auctions");
            }
            // Per-auction failures are caught inside the loop, so this path covers failures
            // outside it, such as the listing query; auctions saved before the failure stay saved,
            // but the tallies are not returned.
            return Result<ProcessEndedAuctionsResult>.Failure($"Failed to process ended auctions: {ex.Message}");
        }
    }
}
