/*
 * Runs the weekly automated valuation by dispatching a single ProcessAutomatedValuationsCommand
 * and turning its result into metrics, a log summary and an activity status. The counters and the
 * duration histogram are created once per instance on the shared NorraTia.Jobs meter and
 * accumulate across runs. An unsuccessful result is turned into an InvalidOperationException, and
 * cancellation of the passed token is logged and rethrown, so every path other than success ends
 * in an exception.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.Valuations;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that runs automated valuations
/// This job runs weekly to update valuations for all rolling stock assets
/// </summary>
public class ValuationJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<ValuationJob> _logger;
    private readonly Counter<int> _organizationsProcessed;
    private readonly Counter<int> _itemsValued;
    private readonly Counter<int> _itemsSkipped;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "valuation";
    /// <summary>
    /// Cron fields: minute 0, hour 2, any day of the month, any month, day of week 0 (Sunday).
    /// </summary>
    public string CronExpression => "0 2 * * 0"; // 2 AM every Sunday
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromHours(2);
    public bool IsEnabled => true;
    public string Description => "Weekly automated valuations for rolling stock across all organizations";

    public ValuationJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<ValuationJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Initialize metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        _organizationsProcessed = meter.CreateCounter<int>("valuations.organizations.processed", "organizations", "Organizations processed for valuations");
        _itemsValued = meter.CreateCounter<int>("valuations.items.valued", "items", "Items valued");
        _itemsSkipped = meter.CreateCounter<int>("valuations.items.skipped", "items", "Items skipped");
        _errors = meter.CreateCounter<int>("valuations.errors", "errors", "Valuation job errors");
        _executionDuration = meter.CreateHistogram<double>("valuations.duration", "ms", "Valuation job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Activity.Current may be null, and StartActivity returns null when nothing listens, so
        // every activity call below uses ?. and the job runs the same without tracing.
        using var activity = Activity.Current?.Source.StartActivity("WeeklyValuations", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Weekly valuation job started");

            // Process automated valuations for all organizations
            var valuationCommand = new ProcessAutomatedValuationsCommand();
            var result = await _dispatcher.SendAsync<ProcessAutomatedValuationsResult>(valuationCommand, cancellationToken);

            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                // This exception is raised inside the try, so the general handler below also
                // catches it, adding a second error and a second duration sample before
                // rethrowing.
                throw new InvalidOperationException($"Automated valuations failed: {result.ErrorMessage}");
            }

            _organizationsProcessed.Add(result.OrganizationsProcessed);
            _itemsValued.Add(result.ItemsValued);
            _itemsSkipped.Add(result.ItemsSkipped);
            // The Errors count reported by the command goes into the same counter that whole-job
            // failures increment.
            _errors.Add(result.Errors);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Valuations completed: Organizations={Orgs}, Items={Items} (Valued={Valued}, Skipped={Skipped}), Errors={Errors}",
                result.OrganizationsProcessed, result.ItemsProcessed, result.ItemsValued, result.ItemsSkipped, result.Errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Valuation job cancelled");
            throw;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // An OperationCanceledException raised without this token being cancelled matches
            // neither handler, so it propagates without a metric or log entry.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in valuation job");
            throw;
        }
    }
}
