/*
 * Runs the expired-trial sweep as a scheduled job by sending one ProcessExpiredTrialsCommand
 * through the dispatcher, then turns its result into metrics, a trace status and a summary log
 * line. The constructor builds five counters and one duration histogram from a single meter, and
 * ExecuteAsync feeds them after each run. An unsuccessful result is turned into an exception, so a
 * failed command reaches the scheduler as a thrown error. Cancellation is rethrown after the run's
 * duration is recorded.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Subscriptions;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Daily scheduled job that processes expired trial subscriptions.
/// Trials that reach their end date are converted to paid, downgraded to free, or expired
/// depending on payment method availability and grace period settings.
/// Runs daily at 02:00.
/// </summary>
public class ExpiredTrialsJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<ExpiredTrialsJob> _logger;

    private readonly System.Diagnostics.Metrics.Counter<int> _trialsProcessed;
    private readonly System.Diagnostics.Metrics.Counter<int> _convertedToPaid;
    private readonly System.Diagnostics.Metrics.Counter<int> _downgradedToFree;
    private readonly System.Diagnostics.Metrics.Counter<int> _markedExpired;
    private readonly System.Diagnostics.Metrics.Counter<int> _errors;
    private readonly System.Diagnostics.Metrics.Histogram<double> _executionDuration;

    public string JobName => "expired-trials";
    public string CronExpression => "0 2 * * *";
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(15);
    public bool IsEnabled => true;
    public string Description => "Processes expired trial subscriptions (convert to paid, downgrade, or expire)";

    public ExpiredTrialsJob(
        IDispatcher dispatcher,
        System.Diagnostics.Metrics.IMeterFactory meterFactory,
        ILogger<ExpiredTrialsJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // All six instruments come from one meter under the jobs name, which the
        // overdue-inspection job also uses, so their metrics are exported under the same meter
        // name.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _trialsProcessed = meter.CreateCounter<int>(
            "trials.processed",
            unit: "trials",
            description: "Number of expired trials processed");
        _convertedToPaid = meter.CreateCounter<int>(
            "trials.converted_to_paid",
            unit: "trials",
            description: "Number of expired trials converted to paid");
        _downgradedToFree = meter.CreateCounter<int>(
            "trials.downgraded_to_free",
            unit: "trials",
            description: "Number of expired trials downgraded to free");
        _markedExpired = meter.CreateCounter<int>(
            "trials.marked_expired",
            unit: "trials",
            description: "Number of expired trials marked expired");
        _errors = meter.CreateCounter<int>(
            "trials.expired.errors",
            unit: "errors",
            description: "Number of expired trials job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "trials.expired.duration",
            unit: "ms",
            description: "Expired trials job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Activity.Current is null when the job runs outside a trace, and StartActivity can return
        // null when nothing listens; activity then stays null and every activity?. call below does
        // nothing.
        using var activity = Activity.Current?.Source.StartActivity(
            "ExpiredTrials",
            ActivityKind.Internal);

        // Started before the dispatch so the recorded duration covers the whole command on
        // success, failure and cancellation alike.
        var sw = Stopwatch.StartNew();

        try
        {
            var result = await _dispatcher.SendAsync(
                new ProcessExpiredTrialsCommand(),
                cancellationToken);

            // A failed result carries no category counts to record; the exception thrown here is
            // also caught by the general handler below, which logs it before it reaches the
            // caller.
            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                throw new InvalidOperationException($"Expired trials processing failed: {result.ErrorMessage}");
            }

            // Record individual category counts
            _trialsProcessed.Add(result.TrialsProcessed);
            _convertedToPaid.Add(result.ConvertedToPaid);
            _downgradedToFree.Add(result.DowngradedToFree);
            _markedExpired.Add(result.MarkedExpired);
            // Per-trial failures reported by the command share this counter with whole-run
            // failures, which add 1 each; a run that returns Errors = 3 but otherwise succeeds
            // adds 3 here and still ends with status Ok.
            _errors.Add(result.Errors);

            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Expired trials processed: Processed={Processed}, ConvertedToPaid={ConvertedToPaid}, " +
                "DowngradedToFree={DowngradedToFree}, MarkedExpired={MarkedExpired}, Errors={Errors}",
                result.TrialsProcessed,
                result.ConvertedToPaid,
                result.DowngradedToFree,
                result.MarkedExpired,
                result.Errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this job's own token lands here; an OperationCanceledException
            // raised while the token is not cancelled matches neither filter and propagates with
            // no duration or log entry.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Expired trials job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error processing expired trials");
            throw;
        }
    }
}
