/*
 * Each run loads the active, undeleted inspection schedules whose next due date lies between now
 * and 30 days ahead, with their equipment, and writes one information log entry per schedule. The
 * entries are the only output; nothing is saved. The constructor builds a counter of reminders, an
 * error counter and a duration histogram, which ExecuteAsync then feeds on success, cancellation
 * and failure. Interval is null, so under the interface's rule the daily cron expression sets the
 * timing.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Maintenance;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Job that generates inspection schedule reminders 30 days before due date.
/// Queries InspectionSchedule entities with NextDueDate within 30 days.
/// Logs one reminder per schedule and records metrics.
/// </summary>
public class InspectionReminderJob : IScheduledJob
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<InspectionReminderJob> _logger;
    private readonly Counter<int> _remindersGenerated;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public InspectionReminderJob(
        IApplicationDbContext context,
        IMeterFactory meterFactory,
        ILogger<InspectionReminderJob> logger)
    {
        _context = context;
        _logger = logger;

        // All three instruments share the "NorraTia.Jobs" meter and are created once for each job
        // instance.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _remindersGenerated = meter.CreateCounter<int>(
            "inspections.reminders.total",
            unit: "reminders",
            description: "Total number of inspection reminder notifications generated");
        _errors = meter.CreateCounter<int>(
            "inspections.reminders.errors",
            unit: "errors",
            description: "Number of inspection reminder job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "inspections.reminders.duration",
            unit: "ms",
            description: "Inspection reminders job execution duration");
    }

    public string JobName => "inspection-reminders";
    public string CronExpression => "0 8 * * *"; // Daily at 8 AM UTC
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(10);
    public bool IsEnabled => true;
    public string Description => "Sends daily reminders for upcoming inspection schedules within 30 days";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // There is only an activity when one is already current and something is listening;
        // otherwise it is null and the status calls are skipped.
        using var activity = Activity.Current?.Source.StartActivity("InspectionReminders", ActivityKind.Internal);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var now = DateTime.UtcNow;
            // Both ends of the window are inclusive, so a schedule due exactly now is counted, but
            // one already overdue is not.
            var warningCutoff = now.AddDays(30); // 30 days before due

            // The query only reads, so no change tracking is needed; Equipment is included just to
            // build the display name.
            var schedules = await _context.InspectionSchedules
                .AsNoTracking()
                .Include(s => s.Equipment)
                .Where(s => s.DeletedAt == null
                    && s.IsActive
                    && s.NextDueDate.HasValue
                    && s.NextDueDate.Value >= now
                    && s.NextDueDate.Value <= warningCutoff)
                .ToListAsync(cancellationToken);

            var remindersGenerated = 0;

            foreach (var schedule in schedules)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Days drops the part of a day left over, so a date 29 days and 23 hours away logs
                // as 29, and one 5 hours away logs as 0.
                var daysUntilDue = (schedule.NextDueDate!.Value - now).Days;
                var equipmentName = schedule.Equipment != null
                    ? $"{schedule.Equipment.ReportingMark} {schedule.Equipment.RoadNumber}"
                    : "Unknown";

                _logger.LogInformation(
                    "Inspection reminder: {InspectionName} for {Equipment} due in {DaysUntilDue} days (Org: {OrgId})",
                    schedule.InspectionName, equipmentName, daysUntilDue, schedule.OrganizationId);

                // When the loop finishes, this count equals schedules.Count.
                remindersGenerated++;
            }

            // The counter is added to once per run, even when the count is zero.
            _remindersGenerated.Add(remindersGenerated);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Inspection reminders processed: {ReminderCount} reminders for {ScheduleCount} upcoming schedules",
                remindersGenerated, schedules.Count);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled run records its duration but not an error. A cancellation that did not
            // come from this token passes both filters and leaves with no metrics.
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Inspection reminders job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is counted and marked on the activity, then thrown again so the
            // caller sees the run fail.
            _errors.Add(1);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error processing inspection reminders");
            throw;
        }
    }
}
