/*
 * Persists and manages background jobs as DppBackgroundJob rows in the tenant database. The
 * generic enqueue, schedule and recurring methods serialize the payload to JSON and use the
 * payload's type name as the job type. The lookup methods return pending, due or running jobs. The
 * per-job methods load a job by id, call one of its state-changing methods (start, progress,
 * complete, fail, cancel) and save through the shared context. Recurring jobs are found by a key
 * together with a non-empty cron expression. The cleanup method deletes finished jobs that are not
 * recurring.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Core;

/// <summary>
/// Service for managing background jobs.
/// </summary>
public class DppJobService : IDppJobService
{
    /// <summary>
    /// Every method reads and writes through this one context, and each write ends with its own
    /// SaveChangesAsync, so changes made to a loaded job are stored only by that call.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<DppJobService> _logger;

    public DppJobService(TenantDbContext dbContext, ILogger<DppJobService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<Guid> EnqueueAsync<T>(
        T jobData,
        Guid? organizationId = null,
        int priority = 0,
        CancellationToken cancellationToken = default) where T : class
    {
        // The job type is the short type name without its namespace, so payload types with the
        // same name in different namespaces share one job type string.
        var jobType = typeof(T).Name;
        var inputJson = JsonSerializer.Serialize(jobData);
        return await EnqueueAsync(jobType, inputJson, organizationId, priority, cancellationToken);
    }

    public async Task<Guid> EnqueueAsync(
        string jobType,
        string inputJson,
        Guid? organizationId = null,
        int priority = 0,
        CancellationToken cancellationToken = default)
    {
        // Jobs created here get no key (null), so RecurringAsync and CancelRecurringAsync, which
        // search by key, never match them.
        var job = DppBackgroundJob.Create(jobType, null, organizationId, inputJson);
        // A higher priority is fetched first, because GetPendingJobsAsync and GetDueJobsAsync sort
        // by priority descending; a priority 5 job is returned before an older priority 0 job.
        job.SetPriority(priority);

        _dbContext.Set<DppBackgroundJob>().Add(job);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Enqueued job {JobId} of type {JobType}", job.Id, jobType);
        return job.Id;
    }

    public async Task<Guid> ScheduleAsync<T>(
        T jobData,
        DateTime runAt,
        Guid? organizationId = null,
        CancellationToken cancellationToken = default) where T : class
    {
        var jobType = typeof(T).Name;
        var inputJson = JsonSerializer.Serialize(jobData);

        // This overload takes no priority, so SetPriority is not called on scheduled jobs.
        var job = DppBackgroundJob.Create(jobType, null, organizationId, inputJson, runAt);
        _dbContext.Set<DppBackgroundJob>().Add(job);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Scheduled job {JobId} of type {JobType} for {RunAt}",
            job.Id, jobType, runAt);
        return job.Id;
    }

    public async Task<Guid> ScheduleAsync<T>(
        T jobData,
        TimeSpan delay,
        Guid? organizationId = null,
        CancellationToken cancellationToken = default) where T : class
    {
        // The delay is added to the current UTC time; a 10 minute delay gives a run time 10
        // minutes after UtcNow at the moment of the call.
        return await ScheduleAsync(jobData, DateTime.UtcNow.Add(delay), organizationId, cancellationToken);
    }

    public async Task<Guid> RecurringAsync<T>(
        T jobData,
        string cronExpression,
        string jobKey,
        Guid? organizationId = null,
        CancellationToken cancellationToken = default) where T : class
    {
        var jobType = typeof(T).Name;
        var inputJson = JsonSerializer.Serialize(jobData);

        // Check if a recurring job with this key already exists
        var existingJob = await _dbContext.Set<DppBackgroundJob>()
            .FirstOrDefaultAsync(j => j.JobKey == jobKey && !string.IsNullOrEmpty(j.CronExpression), cancellationToken);

        // When the stored cron differs, the old row is only marked for removal; clearing the
        // variable sends control to the create path, so the single SaveChangesAsync there stores
        // both the deletion and the new job.
        if (existingJob != null && existingJob.CronExpression != cronExpression)
        {
            // A changed schedule replaces the existing job with a new one
            _dbContext.Set<DppBackgroundJob>().Remove(existingJob);
            existingJob = null;
        }

        // With the same cron expression only the input is replaced; the job type and organization
        // of the existing row stay as they were, and its id is returned.
        if (existingJob != null)
        {
            // Update existing job
            existingJob.SetInput(inputJson);
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Updated recurring job {JobId} with key {JobKey}", existingJob.Id, jobKey);
            return existingJob.Id;
        }

        // A replaced schedule gets a new id, so callers holding the old id will no longer find
        // that job.
        var job = DppBackgroundJob.CreateRecurring(jobType, cronExpression, jobKey, organizationId, inputJson);
        _dbContext.Set<DppBackgroundJob>().Add(job);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created recurring job {JobId} with key {JobKey}, cron: {Cron}",
            job.Id, jobKey, cronExpression);
        return job.Id;
    }

    public async Task CancelRecurringAsync(string jobKey, CancellationToken cancellationToken = default)
    {
        var job = await _dbContext.Set<DppBackgroundJob>()
            .FirstOrDefaultAsync(j => j.JobKey == jobKey && !string.IsNullOrEmpty(j.CronExpression), cancellationToken);

        // A missing key is ignored here, unlike CancelJobAsync, which throws for an unknown id.
        if (job != null)
        {
            job.Cancel();
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Cancelled recurring job with key {JobKey}", jobKey);
        }
    }

    public async Task<DppBackgroundJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Set<DppBackgroundJob>()
            .FirstOrDefaultAsync(j => j.Id == jobId, cancellationToken);
    }

    public async Task<List<DppBackgroundJob>> GetPendingJobsAsync(
        string? jobType = null,
        Guid? organizationId = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Pending jobs are returned whatever their scheduled time, so this can include jobs whose
        // run time has not yet come; GetDueJobsAsync applies that filter.
        var query = _dbContext.Set<DppBackgroundJob>()
            .Where(j => j.Status == DppJobStatus.Pending);

        if (!string.IsNullOrEmpty(jobType))
        {
            query = query.Where(j => j.JobType == jobType);
        }

        if (organizationId.HasValue)
        {
            query = query.Where(j => j.OrganizationId == organizationId);
        }

        // Ties in priority are broken by creation time, oldest first, and at most limit rows are
        // returned.
        return await query
            .OrderByDescending(j => j.Priority)
            .ThenBy(j => j.CreatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<DppBackgroundJob>> GetDueJobsAsync(
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // The time is taken once, so every row in the query is compared against the same instant.
        var now = DateTime.UtcNow;
        // A job with no scheduled time counts as due at once. Among equal priorities the scheduled
        // time orders the rows, or the creation time when none is set, so a job created early but
        // scheduled late sorts by its later run time.
        return await _dbContext.Set<DppBackgroundJob>()
            .Where(j => j.Status == DppJobStatus.Pending)
            .Where(j => j.ScheduledAt == null || j.ScheduledAt <= now)
            .OrderByDescending(j => j.Priority)
            .ThenBy(j => j.ScheduledAt ?? j.CreatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<DppBackgroundJob>> GetRunningJobsAsync(
        string? workerInstance = null,
        CancellationToken cancellationToken = default)
    {
        var query = _dbContext.Set<DppBackgroundJob>()
            .Where(j => j.Status == DppJobStatus.Running);

        // Without a worker name, running jobs from all workers are returned.
        if (!string.IsNullOrEmpty(workerInstance))
        {
            query = query.Where(j => j.WorkerInstance == workerInstance);
        }

        return await query.ToListAsync(cancellationToken);
    }

    public async Task CancelJobAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        var job = await GetJobAsync(jobId, cancellationToken);
        if (job == null)
        {
            throw new InvalidOperationException($"Job {jobId} not found");
        }

        // The loaded job is changed in place and saved through the same context, as in the other
        // per-job methods below.
        job.Cancel();
        await _dbContext.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Cancelled job {JobId}", jobId);
    }

    public async Task RetryJobAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        var job = await GetJobAsync(jobId, cancellationToken);
        if (job == null)
        {
            throw new InvalidOperationException($"Job {jobId} not found");
        }

        // Only failed jobs may be retried; any other status throws before a job is added.
        if (job.Status != DppJobStatus.Failed)
        {
            throw new InvalidOperationException($"Job {jobId} is not in Failed state");
        }

        // Create a new job with the same parameters
        var newJob = DppBackgroundJob.Create(
            job.JobType,
            job.JobKey,
            job.OrganizationId,
            job.InputJson);

        _dbContext.Set<DppBackgroundJob>().Add(newJob);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Retried job {JobId} as new job {NewJobId}", jobId, newJob.Id);
    }

    public async Task StartJobAsync(Guid jobId, string workerInstance, CancellationToken cancellationToken = default)
    {
        var job = await GetJobAsync(jobId, cancellationToken);
        if (job == null)
        {
            throw new InvalidOperationException($"Job {jobId} not found");
        }

        // The worker name passed here is the value GetRunningJobsAsync filters on.
        job.Start(workerInstance);
        await _dbContext.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Started job {JobId} on worker {WorkerInstance}", jobId, workerInstance);
    }

    public async Task CompleteJobAsync(Guid jobId, string? outputJson = null, CancellationToken cancellationToken = default)
    {
        var job = await GetJobAsync(jobId, cancellationToken);
        if (job == null)
        {
            throw new InvalidOperationException($"Job {jobId} not found");
        }

        job.Complete(outputJson);
        await _dbContext.SaveChangesAsync(cancellationToken);
        // DurationMs is read after Complete, so the logged duration is the value the job holds
        // after that call.
        _logger.LogInformation("Completed job {JobId} in {Duration}ms", jobId, job.DurationMs);
    }

    public async Task FailJobAsync(Guid jobId, string errorMessage, bool allowRetry = true, CancellationToken cancellationToken = default)
    {
        var job = await GetJobAsync(jobId, cancellationToken);
        if (job == null)
        {
            throw new InvalidOperationException($"Job {jobId} not found");
        }

        // Whether the job is queued again is decided inside Fail from allowRetry; the log reads
        // RetryCount and MaxRetries afterwards, so it shows their values after this failure.
        job.Fail(errorMessage, allowRetry);
        await _dbContext.SaveChangesAsync(cancellationToken);
        _logger.LogWarning("Job {JobId} failed: {Error}. Retry: {RetryCount}/{MaxRetries}",
            jobId, errorMessage, job.RetryCount, job.MaxRetries);
    }

    public async Task UpdateProgressAsync(Guid jobId, int progress, CancellationToken cancellationToken = default)
    {
        var job = await GetJobAsync(jobId, cancellationToken);
        if (job == null)
        {
            throw new InvalidOperationException($"Job {jobId} not found");
        }

        job.UpdateProgress(progress);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task CleanupOldJobsAsync(TimeSpan retentionPeriod, CancellationToken cancellationToken = default)
    {
        // A 30 day retention period sets the cutoff 30 days before now, so a job completed 31 days
        // ago is deleted and one completed 29 days ago is kept.
        var cutoff = DateTime.UtcNow.Subtract(retentionPeriod);

        // Jobs with no completion time are kept whatever their status, and recurring jobs are
        // excluded even when cancelled, so CancelRecurringAsync leaves their rows in place.
        var oldJobs = await _dbContext.Set<DppBackgroundJob>()
            .Where(j => j.Status == DppJobStatus.Completed ||
                       j.Status == DppJobStatus.Failed ||
                       j.Status == DppJobStatus.Cancelled)
            .Where(j => j.CompletedAt != null && j.CompletedAt < cutoff)
            .Where(j => string.IsNullOrEmpty(j.CronExpression)) // Don't delete recurring jobs
            .ToListAsync(cancellationToken);

        // Matching rows are loaded and removed one by one through the tracker; with no matches
        // nothing is saved or logged.
        if (oldJobs.Count > 0)
        {
            _dbContext.Set<DppBackgroundJob>().RemoveRange(oldJobs);
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Cleaned up {Count} old jobs", oldJobs.Count);
        }
    }
}
