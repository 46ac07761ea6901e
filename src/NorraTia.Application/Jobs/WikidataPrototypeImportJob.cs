using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Prototypes;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Monthly job to import preserved railway equipment from Wikidata.
/// Imports locomotives, freight cars and passenger cars.
/// Runs on the 1st of each month at 4:00 AM UTC.
/// </summary>
public class WikidataPrototypeImportJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<WikidataPrototypeImportJob> _logger;

    // OpenTelemetry metrics
    private readonly Counter<int> _totalImported;
    private readonly Counter<int> _locomotivesImported;
    private readonly Counter<int> _freightCarsImported;
    private readonly Counter<int> _passengerCarsImported;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "wikidata-prototype-import";

    /// <summary>
    /// Cron expression: "0 4 1 * *" = At 4:00 AM on the 1st day of every month.
    /// Format: minute hour day-of-month month day-of-week
    /// </summary>
    public string CronExpression => "0 4 1 * *";

    /// <summary>
    /// Interval is not used when CronExpression is specified.
    /// The scheduler coordinates execution times via cron expressions.
    /// </summary>
    public TimeSpan? Interval => null;

    /// <summary>
    /// Expected to take up to an hour.
    /// </summary>
    public TimeSpan ExpectedDuration => TimeSpan.FromHours(1);

    /// <summary>
    /// Job is enabled by default.
    /// </summary>
    public bool IsEnabled => true;

    /// <summary>
    /// Description for job registry and UI display.
    /// </summary>
    public string Description => "Monthly import of preserved railway equipment from Wikidata";

    public WikidataPrototypeImportJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<WikidataPrototypeImportJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Initialize metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        _totalImported = meter.CreateCounter<int>(
            "wikidata.total.imported",
            "items",
            "Total items imported from Wikidata");
        _locomotivesImported = meter.CreateCounter<int>(
            "wikidata.locomotives.imported",
            "items",
            "Locomotives imported");
        _freightCarsImported = meter.CreateCounter<int>(
            "wikidata.freightcars.imported",
            "items",
            "Freight cars imported");
        _passengerCarsImported = meter.CreateCounter<int>(
            "wikidata.passengercars.imported",
            "items",
            "Passenger cars imported");
        _errors = meter.CreateCounter<int>(
            "wikidata.import.errors",
            "errors",
            "Wikidata import errors");
        _executionDuration = meter.CreateHistogram<double>(
            "wikidata.import.duration",
            "ms",
            "Wikidata import duration");
    }

    /// <summary>
    /// Execute the Wikidata prototype import job.
    /// Imports locomotives, freight cars, and passenger cars from Wikidata.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Derives the span from whatever activity is current, so a span is created only when a
        // caller already has one running; with none, activity stays null and every later
        // activity?. call does nothing.
        var activity = Activity.Current?.Source.StartActivity("WikidataImport", ActivityKind.Internal);
        // Started before the dispatch so every recorded duration covers the whole command,
        // including a failed or cancelled run.
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Wikidata prototype import job started");

            // Create command to import all equipment types including freight and passenger cars
            var command = new ImportWikidataPrototypesCommand();
            var result = await _dispatcher.SendAsync<ImportWikidataPrototypesResult>(command, cancellationToken);

            // Failure is checked before the feature flag, so an unsuccessful result is reported as
            // an error even if the flag was also off.
            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                throw new InvalidOperationException($"Wikidata import failed: {result.ErrorMessage}");
            }

            // A disabled flag ends the run as Ok but adds nothing to the import counters, so a
            // month with no data points means skipped, not zero imported.
            if (result.FeatureFlagDisabled)
            {
                _logger.LogInformation("Wikidata import skipped - feature flag disabled");
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Ok);
                return;
            }

            // Record metrics for successful run
            _totalImported.Add(result.TotalImported);
            _locomotivesImported.Add(result.LocomotivesImported);
            _freightCarsImported.Add(result.FreightCarsImported);
            _passengerCarsImported.Add(result.PassengerCarsImported);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Wikidata import completed: Total={Total} (Locomotives={Locos}, FreightCars={Freight}, PassengerCars={Passenger})",
                result.TotalImported,
                result.LocomotivesImported,
                result.FreightCarsImported,
                result.PassengerCarsImported);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Wikidata import job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in Wikidata import job");
            throw;
        }
        finally
        {
            // Disposing ends the span; doing it in finally closes it on success, skip, failure and
            // cancellation alike.
            activity?.Dispose();
        }
    }
}
