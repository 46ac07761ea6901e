/*
 * Models one unit of queued background work and its lifecycle, holding input and output as JSON
 * strings alongside timing, retry and progress data. Create puts a job in Queued with an optional
 * ScheduledAt, and CreateRecurring does the same and then sets a CronExpression and a NextRunAt. A
 * worker is expected to call Start, then UpdateProgress any number of times, then one of Complete,
 * Fail or Cancel. None of these methods check the current Status, so callers enforce that order.
 * Fail either re-queues the job with a growing delay or ends it as Failed, depending on RetryCount
 * and MaxRetries.
 */
using System.ComponentModel.DataAnnotations;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

public class DppBackgroundJob : BaseEntity
{
    public string JobType { get; private set; } = string.Empty;
    public string? JobKey { get; private set; }
    public DppJobStatus Status { get; private set; }

    public Guid? OrganizationId { get; private set; }
    public string? InputJson { get; private set; }
    public string? OutputJson { get; private set; }
    public string? ErrorMessage { get; private set; }

    public DateTime? ScheduledAt { get; private set; }
    public DateTime? StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public int RetryCount { get; private set; }
    public int MaxRetries { get; private set; } = 3;

    public string? CronExpression { get; private set; }
    public DateTime? NextRunAt { get; private set; }

    public int Progress { get; private set; }
    public int Priority { get; private set; }

    public string? WorkerInstance { get; private set; }
    public int? DurationMs { get; private set; }

    public DppBackgroundJob() { }

    public static DppBackgroundJob Create(
        string jobType,
        string? jobKey = null,
        Guid? organizationId = null,
        string? inputJson = null,
        DateTime? scheduledAt = null)
    {
        // Only JobType is validated; every other argument may be null.
        if (string.IsNullOrWhiteSpace(jobType))
            throw new ArgumentException("Job type is required", nameof(jobType));

        return new DppBackgroundJob
        {
            JobType = jobType,
            JobKey = jobKey,
            OrganizationId = organizationId,
            InputJson = inputJson,
            ScheduledAt = scheduledAt,
            Status = DppJobStatus.Queued,
            CreatedAt = DateTime.UtcNow
        };
    }

    public static DppBackgroundJob CreateRecurring(
        string jobType,
        string cronExpression,
        string? jobKey = null,
        Guid? organizationId = null,
        string? inputJson = null)
    {
        var job = Create(jobType, jobKey, organizationId, inputJson);
        job.CronExpression = cronExpression;
        job.CalculateNextRun();
        return job;
    }

    public void SetInput(string inputJson)
    {
        InputJson = inputJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPriority(int priority)
    {
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMaxRetries(int maxRetries)
    {
        MaxRetries = maxRetries;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Progress restarts at 0 on each Start. StartedAt is overwritten too, so DurationMs measures
    /// only the latest attempt.
    /// </summary>
    public void Start(string workerInstance)
    {
        Status = DppJobStatus.Running;
        StartedAt = DateTime.UtcNow;
        WorkerInstance = workerInstance;
        Progress = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateProgress(int progress)
    {
        // Out-of-range values are pinned, e.g. 150 becomes 100 and -5 becomes 0.
        Progress = Math.Clamp(progress, 0, 100);
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(string? outputJson = null)
    {
        Status = DppJobStatus.Completed;
        CompletedAt = DateTime.UtcNow;
        OutputJson = outputJson;
        Progress = 100;

        if (StartedAt.HasValue)
        {
            // This step is skipped when Start was never called, which leaves DurationMs null. The
            // cast to int drops fractional milliseconds.
            DurationMs = (int)(CompletedAt.Value - StartedAt.Value).TotalMilliseconds;
        }

        // For recurring jobs NextRunAt moves forward while Status stays Completed.
        if (!string.IsNullOrEmpty(CronExpression))
        {
            CalculateNextRun();
        }

        UpdatedAt = DateTime.UtcNow;
    }

    public void Fail(string errorMessage, bool allowRetry = true)
    {
        RetryCount++;
        ErrorMessage = errorMessage;

        // With the default MaxRetries of 3, the first failure gives RetryCount 1 and a retry 2
        // minutes later. The second gives 2 and 4 minutes. The third reaches 3 and ends the job as
        // Failed. Passing allowRetry false ends the job at once, whatever the count.
        if (allowRetry && RetryCount < MaxRetries)
        {
            Status = DppJobStatus.Queued;
            ScheduledAt = DateTime.UtcNow.AddMinutes(Math.Pow(2, RetryCount));
        }
        else
        {
            // Only this terminal branch sets CompletedAt and DurationMs. A re-queued job keeps the
            // ErrorMessage of the attempt that failed.
            Status = DppJobStatus.Failed;
            CompletedAt = DateTime.UtcNow;
            if (StartedAt.HasValue)
            {
                DurationMs = (int)(CompletedAt.Value - StartedAt.Value).TotalMilliseconds;
            }
        }

        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel()
    {
        Status = DppJobStatus.Cancelled;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    private void CalculateNextRun()
    {
        // One-off jobs get a null NextRunAt, so only jobs with a CronExpression carry a next run
        // time.
        if (string.IsNullOrEmpty(CronExpression))
        {
            NextRunAt = null;
            return;
        }

        NextRunAt = DateTime.UtcNow.AddHours(1);
    }
}
