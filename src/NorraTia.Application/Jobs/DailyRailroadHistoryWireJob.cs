/*
 * Posts one railroad-history wire per run. It reads the system user and organization IDs from
 * configuration, asks the dispatcher for up to five active events whose month and day match the
 * current UTC date, and sends a generation command for the first event returned. Missing or
 * unparseable configuration and an unsuccessful generation result both surface as exceptions,
 * which are logged, counted as errors and rethrown. A day with no matching events is not a
 * failure: it records a skip and the duration, then returns normally. Metrics, an optional tracing
 * activity and logs report each outcome, including the cost of the generated wire.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.RailroadHistory;
using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.Application.Queries.RailroadHistory;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Background job that generates daily "This Day in Railroad History" wire posts.
/// Runs at 10:00 UTC daily to select a milestone event from today's date and generate
/// an AI-refined wire post using GPT-4o.
/// </summary>
public class DailyRailroadHistoryWireJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Configuration is read inside ExecuteAsync rather than in the constructor, so the system
    /// account settings are checked again on every run.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<DailyRailroadHistoryWireJob> _logger;

    private readonly Counter<int> _wiresGenerated;
    private readonly Counter<int> _wiresSkipped;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;
    /// <summary>
    /// Records the per-wire cost in USD as a decimal histogram. It is fed from result.Cost only
    /// after a successful generation.
    /// </summary>
    private readonly Histogram<decimal> _aiCost;

    public string JobName => "daily-railroad-history-wire";

    // Run at 10:00 UTC daily
    public string CronExpression => "0 10 * * *";

    public TimeSpan? Interval => null;

    // Expected to generate wires within 10 minutes
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(10);

    // Always enabled
    public bool IsEnabled => true;

    public string Description => "Daily 'This Day in Railroad History' wire post generation using GPT-4o";

    public DailyRailroadHistoryWireJob(
        IDispatcher dispatcher,
        IConfiguration configuration,
        IMeterFactory meterFactory,
        ILogger<DailyRailroadHistoryWireJob> logger)
    {
        _dispatcher = dispatcher;
        _configuration = configuration;
        _logger = logger;

        // Initialize metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        _wiresGenerated = meter.CreateCounter<int>(
            "railroad_history.wires.generated",
            "wires",
            "Railroad history wires generated");
        _wiresSkipped = meter.CreateCounter<int>(
            "railroad_history.wires.skipped",
            "wires",
            "Railroad history wires skipped");
        _errors = meter.CreateCounter<int>(
            "railroad_history.wires.errors",
            "errors",
            "Railroad history wire errors");
        _executionDuration = meter.CreateHistogram<double>(
            "railroad_history.wires.duration",
            "ms",
            "Railroad history wire generation duration");
        _aiCost = meter.CreateHistogram<decimal>(
            "railroad_history.wires.ai_cost",
            "USD",
            "AI cost for wire generation");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity(
            "DailyRailroadHistoryWire",
            ActivityKind.Internal);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Daily railroad history wire job started");

            // Get configuration
            var systemUserId = _configuration["RailroadHistory:SystemUserId"];
            var systemOrganizationId = _configuration["RailroadHistory:SystemOrganizationId"];

            // Both keys must be present and non-empty. Otherwise the job throws, and the general
            // catch below counts this as an error and rethrows it.
            if (string.IsNullOrEmpty(systemUserId) || string.IsNullOrEmpty(systemOrganizationId))
            {
                _logger.LogError("System account not configured. Set RailroadHistory:SystemUserId and RailroadHistory:SystemOrganizationId");
                throw new InvalidOperationException("Railroad History system account not configured");
            }

            // Both values must parse as GUIDs. Because || short-circuits, a bad user ID throws
            // before the organization ID is parsed. The parsed IDs are passed on the generation
            // command.
            if (!Guid.TryParse(systemUserId, out var userId) || !Guid.TryParse(systemOrganizationId, out var orgId))
            {
                throw new InvalidOperationException("Invalid system user or organization ID configuration");
            }

            // Query for today's historical events
            var today = DateTime.UtcNow;
            // Only month and day are used, so events from any year on this date match; a run on
            // month 3, day 5 queries "03-05". The run time is read in UTC, so the calendar day is
            // the UTC one.
            var monthDay = today.ToString("MM-dd");

            var eventsQuery = new GetHistoricalEventsForDateQuery
            {
                MonthDay = monthDay,
                ActiveOnly = true,
                PrioritizeMilestones = true,
                MaxResults = 5 // Get top 5, we'll select the highest-priority one
            };

            // Only the first returned event is used below, so the ordering applied by the query
            // decides which event gets a wire.
            var eventsResult = await _dispatcher.QueryAsync<GetHistoricalEventsForDateResult>(
                eventsQuery,
                cancellationToken);

            // A null result and an empty list are handled alike. The skipped counter and duration
            // are recorded and the method returns without throwing, so the scheduler sees success
            // and the activity status is left unset.
            if (eventsResult == null || eventsResult.Events.Count == 0)
            {
                _wiresSkipped.Add(1);
                _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

                _logger.LogInformation(
                    "No historical events found for {MonthDay}, skipping wire generation",
                    monthDay);

                return; // Not an error - just no events today
            }

            // Select the highest-priority event (already sorted by query)
            var selectedEvent = eventsResult.Events.First();

            _logger.LogInformation(
                "Selected event: {Title} ({Year}) - {AnniversaryYears} years ago",
                selectedEvent.Title,
                selectedEvent.EventYear,
                selectedEvent.AnniversaryYears);

            // Generate wire post
            var command = new GenerateRailroadHistoryWireCommand
            {
                HistoricalEventId = selectedEvent.Id,
                SystemUserId = userId,
                SystemOrganizationId = orgId
            };

            // The command carries only the selected event's Id and the two parsed system IDs.
            // Generation itself is done by whatever handles the command.
            var result = await _dispatcher.SendAsync<GenerateRailroadHistoryWireResult>(
                command,
                cancellationToken);

            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);

                throw new InvalidOperationException(
                    $"Wire generation failed: {result.ErrorMessage}");
            }

            // The generated counter and cost are recorded only after a successful result, so
            // failed attempts never add cost to the histogram.
            _wiresGenerated.Add(1);

            // Record AI cost as histogram
            _aiCost.Record(result.Cost);

            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);

            // Cost is logged to six decimal places behind a literal dollar sign, matching the USD
            // unit of the cost histogram.
            _logger.LogInformation(
                "Railroad history wire generated: WireId={WireId}, InputTokens={InputTokens}, OutputTokens={OutputTokens}, Cost=${Cost:F6}",
                result.WireId,
                result.InputTokens,
                result.OutputTokens,
                result.Cost);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected during shutdown - don't record as error
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            // Cancellation through this job's token records the duration only and is not counted
            // as an error. Other exceptions go to the handler below.
            _logger.LogWarning("Railroad history wire job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);

            _logger.LogError(ex, "Fatal error in railroad history wire job");
            throw; // Re-throw so job marked as failed
        }
    }
}
