/*
 * Finds active, undeleted inspection schedules whose next due date has passed and reports each one
 * as a warning log entry with a severity, then records how many were reported. ExecuteAsync loads
 * the schedules with their equipment in one query, grades each one in a loop, and adds the totals
 * to two counters once the loop finishes. Nothing is written back to the database, and a run that
 * is cancelled or fails before the loop ends adds no alert counts.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Daily scheduled job that scans for overdue inspection schedules and creates alerts.
/// FRA-regulated inspections that are overdue receive Severity=Critical alerts.
/// Runs daily at 08:30.
/// </summary>
public class InspectionOverdueAlertJob : IScheduledJob
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<InspectionOverdueAlertJob> _logger;

    private readonly System.Diagnostics.Metrics.Counter<int> _alertsGenerated;
    private readonly System.Diagnostics.Metrics.Counter<int> _fraAlerts;
    private readonly System.Diagnostics.Metrics.Counter<int> _errors;
    private readonly System.Diagnostics.Metrics.Histogram<double> _executionDuration;

    public string JobName => "inspection-overdue-alerts";
    public string CronExpression => "30 8 * * *";
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(10);
    public bool IsEnabled => true;
    public string Description => "Creates alerts for overdue inspection schedules, with elevated severity for FRA-required inspections";

    public InspectionOverdueAlertJob(
        IApplicationDbContext context,
        System.Diagnostics.Metrics.IMeterFactory meterFactory,
        ILogger<InspectionOverdueAlertJob> logger)
    {
        _context = context;
        _logger = logger;

        var meter = meterFactory.Create("NorraTia.Jobs");
        _alertsGenerated = meter.CreateCounter<int>(
            "inspections.overdue.alerts.total",
            unit: "alerts",
            description: "Total number of overdue inspection alerts generated");
        _fraAlerts = meter.CreateCounter<int>(
            "inspections.overdue.alerts.fra",
            unit: "alerts",
            description: "Number of FRA-regulated overdue inspection alerts");
        _errors = meter.CreateCounter<int>(
            "inspections.overdue.alerts.errors",
            unit: "errors",
            description: "Number of overdue inspection alert job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "inspections.overdue.alerts.duration",
            unit: "ms",
            description: "Overdue inspection alerts job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity(
            "InspectionOverdueAlerts",
            ActivityKind.Internal);

        var sw = Stopwatch.StartNew();

        try
        {
            // Captured once so the query filter and every days-overdue figure use the same
            // instant; a schedule is overdue only when its due date is strictly earlier.
            var now = DateTime.UtcNow;

            // Find all overdue inspection schedules (NextDueDate < now, not deleted, not inactive)
            var overdueSchedules = await _context.InspectionSchedules
                .AsNoTracking()
                .Include(s => s.Equipment)
                .Where(s => s.DeletedAt == null &&
                       s.IsActive &&
                       s.NextDueDate.HasValue &&
                       s.NextDueDate.Value < now)
                .ToListAsync(cancellationToken);

            var alertCount = 0;
            var fraAlertCount = 0;

            foreach (var schedule in overdueSchedules)
            {
                // Checked for each schedule so that a long list stops promptly once cancellation
                // is requested.
                cancellationToken.ThrowIfCancellationRequested();

                // The query guarantees NextDueDate has a value here, and the cast truncates: a
                // schedule due 20.7 days ago counts as 20, and one due 0.5 days ago counts as 0.
                var daysOverdue = (int)(now - schedule.NextDueDate!.Value).TotalDays;
                // Null and empty FraInspectionType both count as not FRA.
                var isFra = !string.IsNullOrEmpty(schedule.FraInspectionType);
                // Equipment comes from the query's Include; a schedule without equipment is
                // reported as Unknown rather than failing.
                var equipmentName = schedule.Equipment != null
                    ? $"{schedule.Equipment.ReportingMark} {schedule.Equipment.RoadNumber}"
                    : "Unknown";

                // Determine severity based on FRA requirement and duration overdue
                var severity = isFra
                    ? "Critical"
                    : daysOverdue > 14
                        ? "High"
                        : "Medium";

                // Severity worked through: an FRA schedule is Critical however late it is, a
                // non-FRA schedule 20 days overdue is High, and one exactly 14 days overdue is
                // Medium because the test is strictly greater than 14.
                _logger.LogWarning(
                    "OVERDUE INSPECTION [{Severity}]: {InspectionName} for {Equipment} " +
                    "is {DaysOverdue} days overdue. FRA Regulated: {IsFra}, FRA Type: {FraType}, Org: {OrgId}",
                    severity,
                    schedule.InspectionName,
                    equipmentName,
                    daysOverdue,
                    isFra,
                    schedule.FraInspectionType ?? "N/A",
                    schedule.OrganizationId);

                // Every schedule counts once here, and FRA schedules count in both totals, so
                // fraAlertCount never exceeds alertCount.
                alertCount++;
                if (isFra) fraAlertCount++;
            }

            // Added only after the loop, so a cancellation partway through leaves both counters
            // unchanged for that run even though some warnings were already logged.
            _alertsGenerated.Add(alertCount);
            _fraAlerts.Add(fraAlertCount);

            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Overdue inspection alerts processed: {AlertCount} total alerts, {FraAlertCount} FRA-regulated",
                alertCount,
                fraAlertCount);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this job's own token was cancelled, either during the query or at
            // the per-schedule check; other OperationCanceledExceptions match neither filter and
            // propagate without metrics.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Overdue inspection alerts job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception, such as a database failure during the query, counts as one
            // error however many schedules were handled, and is rethrown after the trace status is
            // set and the error is logged.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error processing overdue inspection alerts");
            throw;
        }
    }
}
