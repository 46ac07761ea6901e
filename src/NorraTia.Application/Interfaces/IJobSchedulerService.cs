using NorraTia.Application.Jobs;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing and monitoring background jobs.
/// </summary>
public interface IJobSchedulerService
{
    /// <summary>
    /// Starts the job scheduler.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stops the job scheduler.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets all registered jobs and their current status.
    /// </summary>
    Task<IReadOnlyList<JobDefinition>> GetJobsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a specific job by name.
    /// </summary>
    Task<JobDefinition?> GetJobStatusAsync(string jobName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Triggers an immediate run of a job.
    /// </summary>
    Task<JobTriggerResult> TriggerJobAsync(string jobName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enables or disables a job.
    /// </summary>
    Task<bool> SetJobEnabledAsync(string jobName, bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets execution history for a job.
    /// </summary>
    Task<IReadOnlyList<JobExecution>> GetExecutionHistoryAsync(
        string? jobName = null,
        int count = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets progress information for a running job.
    /// </summary>
    Task<JobProgress?> GetJobProgressAsync(string jobName, CancellationToken cancellationToken = default);
}
