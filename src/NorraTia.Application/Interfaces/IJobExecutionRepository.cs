using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Repository for job execution log persistence.
/// </summary>
public interface IJobExecutionRepository
{
    /// <summary>
    /// Records a job execution for audit and monitoring.
    /// </summary>
    Task RecordExecutionAsync(JobExecutionLog execution, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recent job executions with optional filtering.
    /// </summary>
    Task<IReadOnlyList<JobExecutionLog>> GetExecutionsAsync(
        string jobName,
        int count = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recent job executions across all jobs.
    /// </summary>
    Task<IReadOnlyList<JobExecutionLog>> GetRecentExecutionsAsync(
        int count = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recent job failures for alerting.
    /// </summary>
    Task<IReadOnlyList<JobExecutionLog>> GetRecentFailuresAsync(
        int count = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the last successful execution time for a job.
    /// </summary>
    Task<JobExecutionLog?> GetLastSuccessfulExecutionAsync(
        string jobName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets execution statistics for a job.
    /// </summary>
    Task<(int Success, int Failed)> GetExecutionStatsAsync(
        string jobName,
        DateTime since,
        CancellationToken cancellationToken = default);
}
