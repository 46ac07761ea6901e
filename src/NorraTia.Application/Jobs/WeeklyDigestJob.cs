/*
 * Sends the weekly activity digest by dispatching one SendWeeklyDigestCommand and recording its
 * counts as metrics, a log line and an activity status. The meter instruments are created once in
 * the constructor on the shared NorraTia.Jobs meter and accumulate across runs. An unsuccessful
 * result becomes an InvalidOperationException. That exception, any other error and cancellation of
 * the token all end the run by rethrowing.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Notifications;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that sends weekly personalized activity digest emails to active users.
/// This job runs every Monday at 10 AM UTC to provide users with a summary of their activity.
/// </summary>
public class WeeklyDigestJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<WeeklyDigestJob> _logger;
    private readonly Counter<int> _emailsSent;
    private readonly Counter<int> _usersProcessed;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "weekly-digest";
    /// <summary>
    /// Cron fields: minute 0, hour 10, any day of the month, any month, day of week 1 (Monday).
    /// </summary>
    public string CronExpression => "0 10 * * 1"; // Every Monday at 10 AM UTC
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Weekly personalized activity digest emails to active users every Monday at 10 AM UTC";

    public WeeklyDigestJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<WeeklyDigestJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        var meter = meterFactory.Create("NorraTia.Jobs");
        _emailsSent = meter.CreateCounter<int>("weekly.digest.emails.sent", "emails", "Weekly digest emails sent");
        _usersProcessed = meter.CreateCounter<int>("weekly.digest.users.processed", "users", "Users processed for weekly digest");
        _errors = meter.CreateCounter<int>("weekly.digest.errors", "errors", "Weekly digest job errors");
        _executionDuration = meter.CreateHistogram<double>("weekly.digest.duration", "ms", "Weekly digest job duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // This is null when there is no current activity or no listener, and the ?. calls below
        // then skip tracing.
        using var activity = Activity.Current?.Source.StartActivity("SendWeeklyDigest", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Weekly digest job started");

            var command = new SendWeeklyDigestCommand();
            var result = await _dispatcher.SendAsync<SendWeeklyDigestResult>(command, cancellationToken);

            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                // Thrown inside the try, so the general handler below catches it too, adding
                // another error and another duration sample before it is rethrown.
                throw new InvalidOperationException($"Weekly digest failed: {result.ErrorMessage}");
            }

            _emailsSent.Add(result.EmailsSent);
            _usersProcessed.Add(result.UsersProcessed);
            // The Errors count reported by the command is added to the same counter that whole-job
            // failures increment.
            _errors.Add(result.Errors);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Weekly digest job completed: Users={Users}, EmailsSent={EmailsSent}, Errors={Errors}",
                result.UsersProcessed, result.EmailsSent, result.Errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Weekly digest job cancelled");
            throw;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // The filter leaves OperationCanceledException to the handler above. One raised
            // without this token being cancelled matches neither handler and propagates
            // unrecorded.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in weekly digest job");
            throw;
        }
    }

}
