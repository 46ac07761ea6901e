/*
 * Runs the museum scrape by sending one RunMuseumScraperCommand through the dispatcher. The result
 * is turned into metrics, a one-line summary for the job output sink and log entries. The job is
 * disabled and has neither a cron expression nor an interval, so it only runs when started by
 * hand. An unsuccessful result is written to the output and raised as an exception, while
 * cancellation and other failures are logged, timed and rethrown.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.DataPipeline;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job for scraping museum web sites to extract rolling stock data.
/// Uses RunMuseumScraperCommand which orchestrates scraping for all registered museums.
/// Includes OpenTelemetry instrumentation for monitoring.
/// </summary>
public class MuseumScraperJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly IJobOutputSink _output;
    private readonly ILogger<MuseumScraperJob> _logger;
    private readonly Counter<int> _museumsScraped;
    private readonly Counter<int> _equipmentFound;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public MuseumScraperJob(
        IDispatcher dispatcher,
        IJobOutputSink output,
        IMeterFactory meterFactory,
        ILogger<MuseumScraperJob> logger)
    {
        _dispatcher = dispatcher;
        _output = output;
        _logger = logger;
        
        // The meter name matches the one Model3DGenerationJob uses, and the instrument names keep
        // the two jobs apart.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _museumsScraped = meter.CreateCounter<int>("museum.scraper.museums", unit: "museums", description: "Museums scraped");
        _equipmentFound = meter.CreateCounter<int>("museum.scraper.equipment", unit: "equipment", description: "Equipment items found");
        _errors = meter.CreateCounter<int>("museum.scraper.errors", unit: "errors", description: "Scraping errors");
        _executionDuration = meter.CreateHistogram<double>("museum.scraper.duration", unit: "ms", description: "Scraping duration");
    }

    public string JobName => "museum-scraper";
    public string? CronExpression => null; // Interval-based
    
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromHours(2); // 2 hours for all museums
    public bool IsEnabled => false;
    public string Description => "Manual-only scraping of museum roster data from configured museum websites";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity("MuseumScraper", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Museum scraper job started");

            // JobName is passed on as the progress name, so any progress the command reports is
            // tied to this job. At most three museums are scraped at once.
            var command = new RunMuseumScraperCommand
            {
                RunType = "Scheduled",
                MaxConcurrent = 3, // Scrape 3 museums in parallel
                ProgressJobName = JobName
            };

            var result = await _dispatcher.SendAsync(command, cancellationToken);

            // A failed result is recorded on the activity and the output sink before the exception
            // is thrown, so the output shows the reason even though the run ends in an error.
            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                _output.SetOutput($"Failed: {result.ErrorMessage}");
                throw new InvalidOperationException($"Museum scraper failed: {result.ErrorMessage}");
            }

            // Record metrics
            _museumsScraped.Add(result.SuccessCount);
            // Only successfully scraped museums are counted here.
            _equipmentFound.Add(result.TotalEquipment);
            // Per-museum failures are added to the same errors counter that also counts whole-run
            // failures.
            _errors.Add(result.FailureCount);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            // For example, 8 successes out of 10 museums, 120 equipment, 115 persisted and 63.4
            // seconds give "8/10 museums · 120 equipment · 115 persisted · 63s", because F0 rounds
            // the duration. The full result JSON goes along as detail.
            _output.SetOutput($"{result.SuccessCount}/{result.TotalMuseums} museums · {result.TotalEquipment} equipment · {result.PersistedCount} persisted · {result.DurationSeconds:F0}s", detailJson: result.ResultsJson);

            _logger.LogInformation(
                "Museum scraper job completed: {Success}/{Total} museums, {Equipment} equipment, Duration={Duration}s",
                result.SuccessCount, result.TotalMuseums, result.TotalEquipment, result.DurationSeconds);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Museum scraper job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in museum scraper job");
            throw;
        }
    }
}
