namespace NorraTia.Application.Jobs;

/// <summary>
/// Interface for scheduled background jobs in the NorraTia.
/// Defines the contract for jobs that can be scheduled with cron or interval timing.
/// </summary>
public interface IScheduledJob
{
    /// <summary>
    /// Unique identifier for the job (e.g., "invoice-reminders", "damage-retention-tiering")
    /// </summary>
    string JobName { get; }

    /// <summary>
    /// Cron expression for scheduling (e.g., "0 8 * * *" for daily at 8 AM UTC)
    /// </summary>
    string CronExpression { get; }

    /// <summary>
    /// Interval for running the job (used if not null, otherwise uses CronExpression)
    /// </summary>
    TimeSpan? Interval { get; }

    /// <summary>
    /// Expected execution duration for timeout and monitoring
    /// </summary>
    TimeSpan ExpectedDuration { get; }

    /// <summary>
    /// Determines if the job is currently enabled for execution.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Human-readable description of what the job does
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Executes the scheduled job logic.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for graceful shutdown</param>
    Task ExecuteAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Whether the job should run on all instances or only the primary/standby instance.
    /// Defaults to false (runs only on primary instance for data consistency).
    /// </summary>
    bool RunOnAllInstances => false;
}
