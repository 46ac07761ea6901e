/*
 * Runs the daily subscription renewal pass. It sends one ProcessSubscriptionRenewalsCommand
 * through the dispatcher and turns the counts it returns into metrics, a trace status and one
 * summary log line. The constructor builds four counters and a duration histogram. ExecuteAsync
 * feeds them on each of its exits: success, a result marked unsuccessful, cancellation through the
 * job's token, and any other exception. Every failure path rethrows, so the caller always learns
 * that the run failed.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Subscriptions;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Job to process subscription renewals, retry failed payments, and send renewal reminders.
/// Runs daily to check for expiring subscriptions and process renewals.
/// </summary>
public class SubscriptionRenewalJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<SubscriptionRenewalJob> _logger;
    private readonly Counter<int> _subscriptionsRenewed;
    private readonly Counter<int> _paymentsRetried;
    private readonly Counter<int> _remindersSent;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public SubscriptionRenewalJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<SubscriptionRenewalJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // This shares the "NorraTia.Jobs" meter name with the other jobs, so these instrument
        // names must not collide with theirs.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _subscriptionsRenewed = meter.CreateCounter<int>(
            "subscriptions.renewed",
            unit: "subscriptions",
            description: "Number of subscriptions renewed");
        _paymentsRetried = meter.CreateCounter<int>(
            "subscriptions.payments.retried",
            unit: "payments",
            description: "Number of subscription payment retries");
        _remindersSent = meter.CreateCounter<int>(
            "subscriptions.reminders.sent",
            unit: "reminders",
            description: "Number of subscription renewal reminders sent");
        _errors = meter.CreateCounter<int>(
            "subscriptions.renewal.errors",
            unit: "errors",
            description: "Number of subscription renewal job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "subscriptions.renewal.duration",
            unit: "ms",
            description: "Subscription renewal job execution duration");
    }

    public string JobName => "subscription-renewal";
    /// <summary>
    /// Cron fields 0 1 * * * mean minute 0 and hour 1 on any day, so there is one run per day at
    /// 01:00.
    /// </summary>
    public string CronExpression => "0 1 * * *"; // Daily at 1:00 AM UTC
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Processes subscription renewals, retries failed payments, and sends renewal reminders";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The activity is null when there is no ambient activity or no listener, so every status
        // call uses ?.
        using var activity = Activity.Current?.Source.StartActivity("SubscriptionRenewal");
        var sw = Stopwatch.StartNew();

        try
        {
            // The command is built with no properties set, so which subscriptions count as
            // expiring, past due or cancellable is decided entirely by its handler.
            var command = new ProcessSubscriptionRenewalsCommand();
            var result = await _dispatcher.SendAsync(command, cancellationToken);

            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                // Thrown inside the try, so the general catch below also receives it, logs it and
                // rethrows it to the caller.
                throw new InvalidOperationException($"Subscription renewal processing failed: {result.ErrorMessage}");
            }

            // Only renewals, payment retries, reminders and errors become metrics. The expiring,
            // marked-past-due, past-due and cancelled counts from the result appear in the log
            // line alone.
            _subscriptionsRenewed.Add(result.SubscriptionsRenewed);
            _paymentsRetried.Add(result.PaymentsRetried);
            _remindersSent.Add(result.RemindersSent);
            // Per-item errors reported by the handler are added on a successful run too, so a run
            // can finish with an Ok status while this counter rises.
            _errors.Add(result.Errors);

            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation(
                "Subscription renewals processed: Expiring={Expiring}, Renewed={Renewed}, MarkedPastDue={MarkedPastDue}, PastDue={PastDue}, PaymentsRetried={PaymentsRetried}, Cancelled={Cancelled}, RemindersSent={RemindersSent}, Errors={Errors}",
                result.SubscriptionsExpiring,
                result.SubscriptionsRenewed,
                result.SubscriptionsMarkedPastDue,
                result.SubscriptionsPastDue,
                result.PaymentsRetried,
                result.SubscriptionsCancelled,
                result.RemindersSent,
                result.Errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Matches only when this job's token was cancelled. The duration is recorded but no
            // error is counted, and the exception is rethrown unchanged.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Subscription renewal job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any exception other than a cancellation counts as one error, marks the span as
            // failed with its message, and is rethrown with throw; so the original stack trace is
            // kept.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error processing subscription renewals");
            throw;
        }
    }
}
