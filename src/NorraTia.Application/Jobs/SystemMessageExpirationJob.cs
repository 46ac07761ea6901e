/*
 * Runs hourly. It asks the system message service to expire old messages and records the count the
 * service returns. The service does the selection and the update. The job only turns the count
 * into a counter increment, a duration sample, a trace status and, when the count is above zero,
 * one log line.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Job to automatically expire system messages that have passed their ExpirationDate.
/// Runs every hour at 15 minutes past the hour.
/// </summary>
public class SystemMessageExpirationJob : IScheduledJob
{
    private readonly ISystemMessageService _systemMessageService;
    private readonly ILogger<SystemMessageExpirationJob> _logger;
    private readonly Counter<int> _messagesExpired;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public SystemMessageExpirationJob(
        ISystemMessageService systemMessageService,
        IMeterFactory meterFactory,
        ILogger<SystemMessageExpirationJob> logger)
    {
        _systemMessageService = systemMessageService;
        _logger = logger;

        var meter = meterFactory.Create("NorraTia.Jobs");
        _messagesExpired = meter.CreateCounter<int>(
            "systemmessages.expired",
            unit: "messages",
            description: "Number of system messages auto-expired");
        _errors = meter.CreateCounter<int>(
            "systemmessages.expiration.errors",
            unit: "errors",
            description: "Number of system message expiration job errors");
        _executionDuration = meter.CreateHistogram<double>(
            "systemmessages.expiration.duration",
            unit: "ms",
            description: "System message expiration job execution duration");
    }

    public string JobName => "system-message-expiration";
    public string CronExpression => "15 * * * *"; // Every hour at 15 minutes past the hour
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(5);
    public bool IsEnabled => true;
    public string Description => "Expires system messages that have passed their expiration date";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity("SystemMessageExpiration");
        var sw = Stopwatch.StartNew();

        try
        {
            // The returned count is added as-is. A count of 0 still adds nothing harmful and still
            // records a duration sample and an Ok status.
            var expiredCount = await _systemMessageService.ExpireOldMessagesAsync(cancellationToken);

            _messagesExpired.Add(expiredCount);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);

            // Runs that expire nothing write no information log, so with hourly runs the log shows
            // only the hours in which messages were expired.
            if (expiredCount > 0)
            {
                _logger.LogInformation("Expired {Count} system messages", expiredCount);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this job's token was cancelled. The duration is recorded, no error
            // is counted, and the cancellation is rethrown to the caller.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("System message expiration job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every other exception counts as one error, marks the span as failed with the
            // exception message, is logged with its stack trace, and is rethrown.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error expiring system messages");
            throw;
        }
    }
}
