using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Loans;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that processes daily loan reminders and sends email notifications.
/// </summary>
/// <remarks>
/// Generates due reminders for loans approaching their return date and overdue notices
/// for loans that have passed their due date without being returned.
/// </remarks>
public class LoanRemindersJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<LoanRemindersJob> _logger;
    private readonly Counter<int> _totalReminders;
    private readonly Counter<int> _dueReminders;
    private readonly Counter<int> _overdueNotices;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    /// <summary>
    /// Gets the unique name of this job: "loan-reminders".
    /// </summary>
    public string JobName => "loan-reminders";

    /// <summary>
    /// Gets the cron expression indicating execution time: daily at 06:00 UTC.
    /// </summary>
    public string CronExpression => "0 6 * * *";

    /// <summary>
    /// Gets the interval between executions when cron is not used: null (using cron).
    /// </summary>
    public TimeSpan? Interval => null;

    /// <summary>
    /// Gets the expected maximum execution duration: 20 minutes.
    /// </summary>
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(20);

    /// <summary>
    /// Gets a value indicating whether this job is enabled for execution.
    /// </summary>
    public bool IsEnabled => true;

    /// <summary>
    /// Gets a description of what this job does.
    /// </summary>
    public string Description => "Processes daily loan reminders and sends email notifications";

    /// <summary>
    /// Initializes a new instance of the <see cref="LoanRemindersJob"/> class.
    /// </summary>
    public LoanRemindersJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<LoanRemindersJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Counters and histogram share this meter name, so exporters must subscribe to it to see
        // any of these instruments.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _totalReminders = meter.CreateCounter<int>(
            "loans.reminders.total",
            unit: "reminders",
            description: "Total number of loan reminder notifications generated");
        _dueReminders = meter.CreateCounter<int>(
            "loans.reminders.due",
            unit: "reminders",
            description: "Number of loan due reminders generated");
        _overdueNotices = meter.CreateCounter<int>(
            "loans.reminders.overdue",
            unit: "reminders",
            description: "Number of loan overdue notices generated");
        _errors = meter.CreateCounter<int>(
            "loans.reminders.errors",
            unit: "errors",
            description: "Number of loan reminders job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "loans.reminders.duration",
            unit: "ms",
            description: "Loan reminders job execution duration");
    }

    /// <summary>
    /// Executes the loan reminders processing job.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Starts a child only when an ambient activity exists, reusing its source; with no current
        // activity, activity is null and all status calls are skipped.
        using var activity = Activity.Current?.Source.StartActivity("LoanReminders", ActivityKind.Internal);
        // Started before the dispatch so every exit path records the full duration, including
        // failures and cancellation.
        var sw = Stopwatch.StartNew();

        try
        {
            var command = new ProcessLoanRemindersCommand();
            var result = await _dispatcher.SendAsync<ProcessLoanRemindersResult>(command, cancellationToken);

            // A reported failure is turned into an exception so the scheduler records the run as
            // failed rather than successful.
            if (!result.Success)
            {
                // Counted here because the general catch below also matches this
                // InvalidOperationException and adds one more error.
                _errors.Add(1);
                // Duration is likewise recorded here and again in the catch, so a reported failure
                // yields two histogram samples.
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                throw new InvalidOperationException($"Loan reminders processing failed: {result.ErrorMessage}");
            }

            _totalReminders.Add(result.TotalReminders);
            _dueReminders.Add(result.DueReminders);
            _overdueNotices.Add(result.OverdueNotices);
            // Adds per-item errors from a run that still succeeded overall; these are distinct
            // from the single whole-run error counted on failure.
            _errors.Add(result.Errors);
            // Recorded only after the counters so a throw from an Add does not leave the run
            // without any duration.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Loan reminders processed: TotalReminders={TotalReminders}, DueReminders={DueReminders}, OverdueNotices={OverdueNotices}, Errors={Errors}",
                result.TotalReminders, result.DueReminders, result.OverdueNotices, result.Errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation records duration but no error and no activity error status.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Loan reminders job cancelled");
            // Rethrown so the caller sees the run as cancelled rather than completed.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error processing loan reminders");
            // Rethrow keeps the original stack and lets the harness build a failure record from
            // the exception.
            throw;
        }
    }
}
