/*
 * Runs the weekly blog digest by sending one SendBlogDigestCommand through the dispatcher with a
 * seven-day lookback. It turns the counts that come back into metrics, a trace status and log
 * lines. The constructor creates the counters and the duration histogram once. ExecuteAsync then
 * feeds them on every exit: success, a result marked unsuccessful, cancellation through the job's
 * token, and any other exception. A result with Success false becomes an exception, so the caller
 * sees a failed run instead of one that ended quietly.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Blog;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Job to send weekly blog digest emails to subscribers.
/// Runs weekly (Monday morning) and sends subscribers a summary of recent posts.
/// </summary>
public class SendBlogDigestJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<SendBlogDigestJob> _logger;
    private readonly Counter<int> _emailsSent;
    private readonly Counter<int> _subscribersProcessed;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public SendBlogDigestJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<SendBlogDigestJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        var meter = meterFactory.Create("NorraTia.Jobs");
        _emailsSent = meter.CreateCounter<int>(
            "blog.digest.emails.sent",
            unit: "emails",
            description: "Blog digest emails sent");
        _subscribersProcessed = meter.CreateCounter<int>(
            "blog.digest.subscribers.processed",
            unit: "subscribers",
            description: "Subscribers processed");
        _errors = meter.CreateCounter<int>(
            "blog.digest.errors",
            unit: "errors",
            description: "Blog digest job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "blog.digest.duration",
            unit: "ms",
            description: "Blog digest job duration");
    }

    public string JobName => "send-blog-digest";
    /// <summary>
    /// Cron fields are minute, hour, day of month, month and day of week, so 0 9 * * 1 fires once a
    /// week, on Monday at 09:00.
    /// </summary>
    public string CronExpression => "0 9 * * 1"; // Monday at 9:00 AM UTC
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Weekly blog digest emails to subscribers with posts from the last 7 days";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Starts a child span from the source of the ambient activity. With no current activity,
        // or no listener on that source, activity is null, which is why each status call below
        // uses ?.
        using var activity = Activity.Current?.Source.StartActivity("SendBlogDigest");
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Send blog digest job started");

            var command = new SendBlogDigestCommand
            {
                LookbackDays = 7
            };

            var result = await _dispatcher.SendAsync(command, cancellationToken);

            if (!result.Success)
            {
                _errors.Add(1);
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                activity?.SetStatus(ActivityStatusCode.Error, result.ErrorMessage);
                // This exception is raised inside the try, so the general catch below also handles
                // it and logs it before it leaves the method.
                throw new InvalidOperationException($"Blog digest failed: {result.ErrorMessage}");
            }

            _emailsSent.Add(result.EmailsSent);
            _subscribersProcessed.Add(result.SubscribersProcessed);
            // Per-email failures reported by the handler are added even on a successful run, so
            // this counter can grow while Success stays true.
            _errors.Add(result.Errors);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation(
                "Blog digest job completed: Posts={Posts}, Subscribers={Subscribers}, EmailsSent={EmailsSent}, Errors={Errors}",
                result.PostsCount,
                result.SubscribersProcessed,
                result.EmailsSent,
                result.Errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this job's own token was cancelled. The error counter is not
            // touched, and the duration still records how long the run lasted before stopping.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Blog digest job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter excludes every OperationCanceledException. One raised while the token is
            // not cancelled therefore matches neither handler and leaves without a duration sample
            // or a log entry.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in blog digest job");
            throw;
        }
    }
}
