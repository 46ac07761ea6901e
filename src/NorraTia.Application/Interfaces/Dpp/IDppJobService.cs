using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Background job service for schedulings and async processing
/// </summary>
public interface IDppJobService
{
    // ============================================================================
    // JOB MANAGEMENT
    // ============================================================================

    /// <summary>Enqueue a new job for background processing</summary>
    Task<Guid> EnqueueAsync<T>(T jobData, Guid? organizationId = null, int priority = 0, CancellationToken cancellationToken = default) where T : class;

    /// <summary>Enqueue a job by type name with JSON input</summary>
    Task<Guid> EnqueueAsync(string jobType, string inputJson, Guid? organizationId = null, int priority = 0, CancellationToken cancellationToken = default);

    /// <summary>Schedule a job to run at a specific time</summary>
    Task<Guid> ScheduleAsync<T>(T jobData, DateTime runAt, Guid? organizationId = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>Schedule a job to run after a delay</summary>
    Task<Guid> ScheduleAsync<T>(T jobData, TimeSpan delay, Guid? organizationId = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>Create a recurring job with cron schedule</summary>
    Task<Guid> RecurringAsync<T>(T jobData, string cronExpression, string jobKey, Guid? organizationId = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>Cancel a recurring job</summary>
    Task CancelRecurringAsync(string jobKey, CancellationToken cancellationToken = default);

    // ============================================================================
    // JOB QUERIES
    // ============================================================================

    /// <summary>Get a job by ID</summary>
    Task<DppBackgroundJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken = default);

    /// <summary>Get pending jobs for processing</summary>
    Task<List<DppBackgroundJob>> GetPendingJobsAsync(string? jobType = null, Guid? organizationId = null, int limit = 100, CancellationToken cancellationToken = default);

    /// <summary>Get jobs scheduled to run now</summary>
    Task<List<DppBackgroundJob>> GetDueJobsAsync(int limit = 100, CancellationToken cancellationToken = default);

    /// <summary>Get running jobs</summary>
    Task<List<DppBackgroundJob>> GetRunningJobsAsync(string? workerInstance = null, CancellationToken cancellationToken = default);

    // ============================================================================
    // JOB EXECUTION
    // ============================================================================

    /// <summary>Cancel a pending or running job</summary>
    Task CancelJobAsync(Guid jobId, CancellationToken cancellationToken = default);

    /// <summary>Retry a failed job</summary>
    Task RetryJobAsync(Guid jobId, CancellationToken cancellationToken = default);

    /// <summary>Mark a job as started</summary>
    Task StartJobAsync(Guid jobId, string workerInstance, CancellationToken cancellationToken = default);

    /// <summary>Mark a job as completed</summary>
    Task CompleteJobAsync(Guid jobId, string? outputJson = null, CancellationToken cancellationToken = default);

    /// <summary>Mark a job as failed</summary>
    Task FailJobAsync(Guid jobId, string errorMessage, bool allowRetry = true, CancellationToken cancellationToken = default);

    /// <summary>Update job progress</summary>
    Task UpdateProgressAsync(Guid jobId, int progress, CancellationToken cancellationToken = default);

    // ============================================================================
    // HOUSEKEEPING
    // ============================================================================

    /// <summary>Delete old completed/failed jobs</summary>
    Task CleanupOldJobsAsync(TimeSpan retentionPeriod, CancellationToken cancellationToken = default);
}
