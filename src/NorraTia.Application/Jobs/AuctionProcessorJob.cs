/*
 * Runs ProcessEndedAuctionsCommand with a batch size of 100 through the dispatcher and turns its
 * summary into metrics, one summary log line and per-auction entries for sold or errored auctions.
 * Only a successful result with a non-null Value marks the activity Ok and returns early. A failed
 * result or a null Value falls through to a warning carrying result.Error. Exceptions take three
 * paths: cancellation by the caller's token is logged and rethrown, transient SQL errors found by
 * TransientSqlDetector are logged as warnings and swallowed, and anything else is logged as an
 * error and rethrown.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Marketplace;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Processes ended auctions in the marketplace.
/// Runs every minute to determine winners and update listings.
/// </summary>
public class AuctionProcessorJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<AuctionProcessorJob> _logger;
    private readonly Counter<int> _auctionsProcessed;
    private readonly Counter<int> _auctionsSold;
    /// <summary>
    /// Counts both unmet-reserve and no-bid auctions, so it is the total of auctions that ended
    /// without a sale.
    /// </summary>
    private readonly Counter<int> _auctionsExpired;
    /// <summary>
    /// Grows by the Errors count in the summary, not by one per failed run.
    /// </summary>
    private readonly Counter<int> _auctionErrors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "auction-processor";
    public string? CronExpression => null; // Use interval instead
    public TimeSpan? Interval => TimeSpan.FromMinutes(1);
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(2);
    public bool IsEnabled => true;
    public string? Description => "Processes ended auctions - determines winners, updates listings, sends notifications";

    public AuctionProcessorJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<AuctionProcessorJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Create use-case scoped meter for metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        // The meter is shared with AccountDeletionJob, so these instruments use an auctions prefix
        // to stay distinct.
        _auctionsProcessed = meter.CreateCounter<int>("auctions.processed", unit: "auctions", description: "Number of auctions processed");
        _auctionsSold = meter.CreateCounter<int>("auctions.sold", unit: "auctions", description: "Number of auctions that resulted in a sale");
        _auctionsExpired = meter.CreateCounter<int>("auctions.expired", unit: "auctions", description: "Number of auctions expired without sale");
        _auctionErrors = meter.CreateCounter<int>("auctions.errors", unit: "errors", description: "Number of auction processing errors");
        _executionDuration = meter.CreateHistogram<double>("auctions.duration", unit: "ms", description: "Auction processing execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity("ProcessEndedAuctions", ActivityKind.Internal);
        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation("Processing ended auctions at {Time}", DateTime.UtcNow);

        try
        {
            var command = new ProcessEndedAuctionsCommand
            {
                BatchSize = 100
            };

            var result = await _dispatcher.SendAsync(command, cancellationToken);

            if (result.IsSuccess)
            {
                // A success with a null Value is handled like a failure: it skips this block and
                // reaches the error path after it.
                var value = result.Value;
                if (value != null)
                {
                    // Record metrics
                    _auctionsProcessed.Add(value.TotalProcessed);
                    _auctionsSold.Add(value.SuccessfulSales);
                    // For example, 3 unmet reserves and 2 no-bid auctions add 5 to
                    // auctions.expired.
                    _auctionsExpired.Add(value.UnmetReserves + value.NoBids);
                    _auctionErrors.Add(value.Errors);

                    // With zero processed, the counters above have already been given zeros, and
                    // only a debug line is written.
                    if (value.TotalProcessed > 0)
                    {
                        _logger.LogInformation(
                            "Processed {Total} auctions: {Sales} sales, {NoReserve} reserve not met, {NoBids} no bids, {Errors} errors",
                            value.TotalProcessed,
                            value.SuccessfulSales,
                            value.UnmetReserves,
                            value.NoBids,
                            value.Errors);

                        // Log individual outcomes for debugging
                        foreach (var auction in value.ProcessedAuctions)
                        {
                            // Outcome is compared against the exact strings "Sold" and "Error";
                            // any other outcome gets no per-auction log entry.
                            if (auction.Outcome == "Sold")
                            {
                                // The string has no $ prefix, so "$" is literal text placed before
                                // the Price placeholder in the message template, not
                                // interpolation.
                                _logger.LogInformation(
                                    "Auction {ListingId} sold for ${Price} to {WinnerId}",
                                    auction.ListingId,
                                    auction.FinalPrice,
                                    auction.WinnerId);
                            }
                            else if (auction.Outcome == "Error")
                            {
                                _logger.LogWarning(
                                    "Auction {ListingId} processing error: {Error}",
                                    auction.ListingId,
                                    auction.Error);
                            }
                        }
                    }
                    else
                    {
                        _logger.LogDebug("No ended auctions to process");
                    }

                    // Duration and Ok status are recorded here and the method returns, so the
                    // shared error lines after this if are reached only on failure or a null
                    // Value.
                    _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
                    activity?.SetStatus(ActivityStatusCode.Ok);
                    return;
                }
            }

            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, result.Error);
            _logger.LogWarning("Auction processing returned error: {Error}", result.Error);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by this token is logged and rethrown without recording duration or
            // setting the activity status.
            _logger.LogWarning("Auction processing was cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter excludes OperationCanceledException, so one raised by a token other than
            // the caller's matches neither catch and propagates unlogged.
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);

            // Transient SQL errors recover on the next cycle — log at warning
            // so they don't page as critical/fatal.
            if (TransientSqlDetector.IsTransient(ex))
            {
                // Returning instead of rethrowing makes the run finish normally for the caller,
                // while the activity already shows Error. The work is picked up again on the next
                // interval run.
                _logger.LogWarning("Auction processor hit transient SQL error (will retry next cycle): {Message}", ex.Message);
                return;
            }

            _logger.LogError(ex, "Fatal error processing auctions");
            throw;
        }
    }
}
