/*
 * Captures dashboard metrics for all organizations once an hour by sending a single capture
 * command through the dispatcher, then turning its result into counters, a duration histogram, a
 * trace status and a log line. The per-organization work happens in the command's handler; this
 * class only reports on the outcome. Elapsed time is recorded on the success, cancellation and
 * caught-failure paths, and every failure is rethrown so the scheduler sees it.
 */
using NorraTia.Application.Commands.Metrics;
using NorraTia.Application.Common;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Background job that captures dashboard metrics snapshots for all organizations.
/// This job runs hourly to provide consistent metrics data for the dashboard.
///
/// The job dispatches the CaptureDashboardMetricsCommand, which processes all organizations.
///
/// Features:
/// - OpenTelemetry tracing and metrics for observability
/// - Logging for metrics captured, errors, and cancellation
/// </summary>
public class DashboardMetricsJob : IScheduledJob
{
    /// <summary>
    /// Routes CaptureDashboardMetricsCommand to its handler; apart from this and the logger, the
    /// job holds only metric instruments.
    /// </summary>
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<DashboardMetricsJob> _logger;

    // OpenTelemetry metrics
    private readonly Counter<int> _snapshotsCreated;
    private readonly Counter<int> _organizationsProcessed;
    private readonly Counter<int> _organizationsWithErrors;
    /// <summary>
    /// Counts job-level failures, unlike _organizationsWithErrors, which adds the per-organization
    /// error count that the command reports.
    /// </summary>
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "dashboard-metrics";
    public string CronExpression => "0 * * * *"; // Hourly at minute 0
    public TimeSpan? Interval => null; // Using CRON for scheduling
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30); // Max expected: 30 minutes for large orgs
    public bool IsEnabled => true;
    public string Description => "Captures hourly dashboard metrics snapshots for all organizations";

    public DashboardMetricsJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<DashboardMetricsJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Initialize OpenTelemetry metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        // The instruments are created once per job instance on the factory-made "NorraTia.Jobs"
        // meter, and their names are the exported series names, so renaming one changes what is
        // exported.
        _snapshotsCreated = meter.CreateCounter<int>("dashboard.metrics.snapshots.created", "snapshots", "Number of dashboard metrics snapshots created");
        _organizationsProcessed = meter.CreateCounter<int>("dashboard.metrics.organizations.processed", "organizations", "Number of organizations processed for dashboard metrics");
        _organizationsWithErrors = meter.CreateCounter<int>("dashboard.metrics.organizations.errors", "organizations", "Number of organizations with errors during metrics capture");
        _errors = meter.CreateCounter<int>("dashboard.metrics.errors", "errors", "Number of dashboard metrics job errors");
        // The unit is milliseconds, matching the sw.Elapsed.TotalMilliseconds values recorded on
        // each path below.
        _executionDuration = meter.CreateHistogram<double>("dashboard.metrics.duration", "ms", "Dashboard metrics job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Starts a child activity on the ambient activity's source; the result is null when no
        // activity is current or no listener takes it, which is why later calls use activity?.
        using var activity = System.Diagnostics.Activity.Current?.Source.StartActivity(
            "DashboardMetrics", ActivityKind.Internal);

        // Started before dispatch so the recorded duration includes the command handler's work.
        var sw = Stopwatch.StartNew();

        try
        {
            // Dispatch the command to capture metrics for all organizations.
            var command = new CaptureDashboardMetricsCommand();
            var result = await _dispatcher.SendAsync<CaptureDashboardMetricsResult>(command, cancellationToken);

            // The handler reports failure through the Success flag, not an exception, so it is
            // turned into an InvalidOperationException here to make the run fail.
            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                throw new InvalidOperationException($"Dashboard metrics capture failed: {result.ErrorMessage}");
            }

            // Record metrics
            _snapshotsCreated.Add(result.SnapshotsCreated);
            // Adds the run's totals; for example, 12 organizations processed with 2 errors adds 12
            // and 2 to the two counters.
            _organizationsProcessed.Add(result.OrganizationsProcessed);
            _organizationsWithErrors.Add(result.OrganizationsWithErrors);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Dashboard metrics captured: SnapshotsCreated={SnapshotsCreated}, OrganizationsProcessed={OrganizationsProcessed}, OrganizationsWithErrors={OrganizationsWithErrors}",
                result.SnapshotsCreated,
                result.OrganizationsProcessed,
                result.OrganizationsWithErrors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this job's token was cancelled; an OperationCanceledException from
            // another source matches neither catch and propagates without a duration record or log
            // entry.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Dashboard metrics job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error capturing dashboard metrics");
            throw;
        }
    }
}
