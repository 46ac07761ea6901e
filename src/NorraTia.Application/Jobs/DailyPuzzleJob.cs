/*
 * Generates the day's puzzle by sending one GenerateDailyPuzzleCommand through the dispatcher on
 * each run. It then reports the outcome through counters, a duration histogram, an optional
 * tracing activity and a log line. A result flagged AlreadyExists counts as a skip, not a
 * generation, so a repeated run on the same day shows up in the skipped metric. An unsuccessful
 * result is turned into an exception, and exceptions are rethrown so the scheduler records the
 * failure.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.OperationsGaming;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Background job that generates daily operations puzzles at midnight UTC.
/// Runs once daily to create the day's puzzle.
/// </summary>
public class DailyPuzzleJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<DailyPuzzleJob> _logger;

    private readonly Counter<int> _puzzlesGenerated;
    private readonly Counter<int> _puzzlesSkipped;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "daily-puzzle";

    // Run at midnight UTC daily
    public string CronExpression => "0 0 * * *";

    public TimeSpan? Interval => null;

    // Job should complete within 10 minutes under normal circumstances
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(10);

    // Always enabled
    public bool IsEnabled => true;

    public string Description => "Generates daily operations puzzles";

    public DailyPuzzleJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<DailyPuzzleJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Initialize metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        // The meter comes from the injected factory under the "NorraTia.Jobs" name, which the
        // railroad history wire job also uses, so both jobs' instruments are published under one
        // meter name.
        _puzzlesGenerated = meter.CreateCounter<int>(
            "puzzles.generated", "puzzles", "Number of daily puzzles generated");
        _puzzlesSkipped = meter.CreateCounter<int>(
            "puzzles.skipped", "puzzles", "Number of daily puzzle generations skipped because a puzzle already exists");
        _errors = meter.CreateCounter<int>(
            "puzzles.generated.errors", "errors", "Number of daily puzzle job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "puzzles.generated.duration", "ms", "Daily puzzle generation job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The activity is started only when an ambient Activity exists, and it uses that
        // activity's source. If there is none, or the source has no listener, the activity is null
        // and every activity?. call below is skipped.
        using var activity = Activity.Current?.Source.StartActivity(
            "DailyPuzzle",
            ActivityKind.Internal);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Generate today's puzzle via CQRS command
            var command = new GenerateDailyPuzzleCommand();
            var result = await _dispatcher.SendAsync<GenerateDailyPuzzleResult>(
                command,
                cancellationToken);

            // A failed result puts its message on the activity and is then thrown, so the caller
            // sees a failure instead of a normal return.
            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);

                throw new InvalidOperationException(
                    $"Daily puzzle generation failed: {result.ErrorMessage}");
            }

            // AlreadyExists marks a run where today's puzzle was already present. Only the skipped
            // counter is incremented, so the generated counter counts new puzzles alone.
            if (result.AlreadyExists)
            {
                _puzzlesSkipped.Add(1);
            }
            else
            {
                _puzzlesGenerated.Add(1);
            }

            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Daily puzzle job completed: AlreadyExists={AlreadyExists}, PuzzleId={PuzzleId}, PuzzleDate={PuzzleDate}, PuzzleNumber={PuzzleNumber}",
                result.AlreadyExists,
                result.PuzzleId,
                result.PuzzleDate,
                result.PuzzleNumber);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected during shutdown — don't record as error
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            // Only cancellation tied to this job's token reaches here, and it records duration but
            // not an error. An OperationCanceledException raised while the token is not cancelled
            // matches neither filter and propagates without any metric being recorded.
            _logger.LogWarning("Daily puzzle job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception increments the error counter, marks the activity failed with its
            // message, and is rethrown after logging.
            _errors.Add(1);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);

            _logger.LogError(ex, "Fatal error generating daily puzzle");
            throw;
        }
    }
}
