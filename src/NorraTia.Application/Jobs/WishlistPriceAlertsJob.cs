/*
 * Runs a daily wishlist price-alert pass by sending one command through the dispatcher and turning
 * its two-level outcome into telemetry: an outer Result that must succeed and carry a value, then
 * an inner Success flag on that value. Each path records the duration histogram and sets the
 * activity status, failures are rethrown so the scheduler sees them, and cancellation is rethrown
 * as a warning rather than an error.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Wishlist;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Daily job that processes wishlist price alerts.
/// Checks for price drops and sends notifications.
/// Runs at 9:00 AM UTC daily.
/// </summary>
public class WishlistPriceAlertsJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<WishlistPriceAlertsJob> _logger;

    // OpenTelemetry metrics
    private readonly Counter<int> _alertsSent;
    private readonly Counter<int> _itemsChecked;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "wishlist-price-alerts";
    public string CronExpression => "0 9 * * *"; // Daily at 9 AM UTC
    public TimeSpan? Interval => null; // Using cron, not interval
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30); // Typical execution time
    public bool IsEnabled => true;
    public string Description => "Processes wishlist price alerts and sends notifications when prices drop";

    public WishlistPriceAlertsJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<WishlistPriceAlertsJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Initialize metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        _alertsSent = meter.CreateCounter<int>(
            "wishlist.price_alerts.sent",
            "alerts",
            "Number of wishlist price alerts sent");
        _itemsChecked = meter.CreateCounter<int>(
            "wishlist.price_alerts.items_checked",
            "items",
            "Number of wishlist items checked for price alerts");
        _errors = meter.CreateCounter<int>(
            "wishlist.price_alerts.errors",
            "errors",
            "Number of wishlist price alerts job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "wishlist.price_alerts.duration",
            "ms",
            "Wishlist price alerts job execution duration");
    }

    /// <summary>
    /// Execute the wishlist price alerts job.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // An activity is started only when an ambient one exists, and StartActivity returns null
        // when nothing listens to that source, so later uses go through ?. and the finally block
        // disposes whatever was started.
        var activity = Activity.Current?.Source.StartActivity("WishlistPriceAlerts", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            var command = new ProcessWishlistPriceAlertsCommand();
            var result = await _dispatcher.SendAsync<Result<ProcessWishlistPriceAlertsResult>>(command, cancellationToken);

            // A failed outer Result or a missing value both end here, and the exception thrown
            // then passes through the general catch below, which logs it with its stack and
            // rethrows.
            if (!result.IsSuccess || result.Value == null)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

                activity?.SetStatus(ActivityStatusCode.Error, result.Error);
                throw new InvalidOperationException($"Wishlist price alerts processing failed: {result.Error}");
            }

            // The dispatch can succeed while the processing itself reports failure, so the inner
            // flag and its ErrorMessage are checked separately.
            if (!result.Value.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

                activity?.SetStatus(ActivityStatusCode.Error, result.Value.ErrorMessage);
                throw new InvalidOperationException($"Wishlist price alerts processing failed: {result.Value.ErrorMessage}");
            }

            // Record success metrics
            _alertsSent.Add(result.Value.AlertsSent);
            _itemsChecked.Add(result.Value.ItemsChecked);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation(
                "Wishlist price alerts processed: AlertsSent={AlertsSent}, ItemsChecked={ItemsChecked}",
                result.Value.AlertsSent,
                result.Value.ItemsChecked);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter matches only cancellation of this job's token, so the run gets a duration
            // but no error count, and the activity status is left unset.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Wishlist price alerts job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // This filter excludes every OperationCanceledException, so one not tied to this token
            // skips both handlers and propagates without metrics or logging.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error processing wishlist price alerts");
            throw;
        }
        finally
        {
            // Disposing in finally ends the activity on success, failure and cancellation alike.
            activity?.Dispose();
        }
    }
}
