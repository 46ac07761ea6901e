using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Jobs;

namespace NorraTia.Infrastructure.Scheduling;

/// <summary>
/// Background service that handles job scheduling and execution.
/// Uses .NET Timers for job scheduling and distributed locking for job coordination.
/// </summary>
public class JobSchedulerService(
    IServiceProvider serviceProvider,
    IGlobalResourceDirectory resourceDirectory,
    IDistributedLockService lockService,
    IJobExecutionRepository executionRepository,
    IJobProgressStore progressStore,
    ClusterInstanceService clusterInstance,
    ILogger<JobSchedulerService> logger)
    : BackgroundService, IJobSchedulerService
{
    /// <summary>
    /// Used as a plain factor through its tick count, not as a duration: CalculateLockTtl
    /// multiplies expected-duration ticks by these 2 ticks, so a 10-minute job gets a 20-minute
    /// lock.
    /// </summary>
    private static readonly TimeSpan LockBufferMultiplier = TimeSpan.FromTicks(2); // Lock expires after 2x expected duration

    // Floor for the period and first delay of fixed-interval timers, so a very short or
    // zero configured interval cannot make a timer fire continuously.
    private static readonly TimeSpan MinimumScheduleInterval = TimeSpan.FromSeconds(30);

    private readonly IGlobalResourceDirectory _resourceDirectory = resourceDirectory;
    private readonly IDistributedLockService _lockService = lockService;
    private readonly IJobExecutionRepository _executionRepository = executionRepository;
    private readonly IJobProgressStore _progressStore = progressStore;
    private readonly ClusterInstanceService _clusterInstance = clusterInstance;
    private readonly ILogger<JobSchedulerService> _logger = logger;

    private CancellationToken _stoppingToken;
    private readonly ConcurrentDictionary<string, JobDefinition> _registeredJobs = new();
    private readonly ConcurrentDictionary<string, Timer> _jobTimers = new();
    private readonly ConcurrentDictionary<string, Type> _jobTypeCache = new();
    private readonly ConcurrentDictionary<string, bool> _locallyRunningJobs = new();
    private readonly SemaphoreSlim _executionSemaphore = new(10); // Max 10 concurrent job executions

    /// <summary>
    /// Gets the transient progress the given job last reported (records-processed / current
    /// stage), or <c>null</c> if it has reported nothing or the progress store is unavailable.
    /// </summary>
    public Task<JobProgress?> GetJobProgressAsync(string jobName, CancellationToken cancellationToken = default) =>
        _progressStore.GetAsync(jobName, cancellationToken);

    public async Task<IReadOnlyList<JobDefinition>> GetJobsAsync(CancellationToken cancellationToken = default)
    {
        return await _resourceDirectory.GetAllJobsAsync(cancellationToken);
    }

    public async Task<JobDefinition?> GetJobStatusAsync(string jobName, CancellationToken cancellationToken = default)
    {
        return await _resourceDirectory.GetJobAsync(jobName, cancellationToken);
    }

    public async Task<JobTriggerResult> TriggerJobAsync(string jobName, CancellationToken cancellationToken = default)
    {
        // Check if job exists in registered jobs (singleton state)
        if (!_registeredJobs.TryGetValue(jobName, out var jobDef))
        {
            return JobTriggerResult.NotFound(jobName);
        }

        if (!jobDef.IsEnabled)
        {
            return JobTriggerResult.Disabled(jobName);
        }

        // Try to acquire distributed lock
        var lockTtl = CalculateLockTtl(jobDef.ExpectedDuration);
        var distributedLock = await _lockService.TryAcquireLockAsync(jobName, lockTtl, cancellationToken);

        if (distributedLock == null)
        {
            var existingHolder = await _lockService.GetLockHolderAsync(jobName, cancellationToken);

            // A job's TTL must cover its full run, so a job killed mid-run (e.g. a deploy) leaves its
            // lock alive until that TTL elapses. Reclaim the lock on the spot if its holder is no
            // longer one of the active instances.
            if (await IsLockHolderDeadAsync(existingHolder, cancellationToken))
            {
                _logger.LogWarning(
                    "Job {JobName} lock held by dead instance {Holder}; reclaiming orphaned lock.",
                    jobName, existingHolder);
                // The holder id is non-null here, because IsLockHolderDeadAsync returns true only
                // for a non-blank holder. If another instance takes the lock between release and
                // reacquire, the second acquire returns null and the trigger reports
                // AlreadyRunning.
                await _lockService.ForceReleaseLockAsync(jobName, existingHolder!, cancellationToken);
                distributedLock = await _lockService.TryAcquireLockAsync(jobName, lockTtl, cancellationToken);
            }

            if (distributedLock == null)
            {
                // Read the holder again, because the lock may have changed hands during the
                // reclaim attempt. Fall back to the earlier holder, then "unknown", so the result
                // always names something.
                var holder = await _lockService.GetLockHolderAsync(jobName, cancellationToken) ?? existingHolder ?? "unknown";
                return JobTriggerResult.AlreadyRunning(holder);
            }
        }

        // Execute job in background
        var executionId = Guid.NewGuid().ToString("N");
        // Fire-and-forget: the caller gets its execution id at once, and the run is bound to the
        // host stopping token rather than the request token, so it outlives the request. The lock
        // passes to the run, which releases it in its finally block.
        _ = ExecuteJobInternalAsync(jobDef, distributedLock, executionId, _stoppingToken);
        return JobTriggerResult.Succeeded(executionId, _clusterInstance.InstanceId);
    }

    public async Task<bool> SetJobEnabledAsync(string jobName, bool enabled, CancellationToken cancellationToken = default)
    {
        if (!_registeredJobs.TryGetValue(jobName, out var jobDef))
        {
            return false;
        }

        var updatedDef = jobDef with { IsEnabled = enabled };
        // The local copy is updated before the shared directory, so this instance's timer ticks
        // see the new flag even if the directory write throws.
        _registeredJobs[jobName] = updatedDef;
        await _resourceDirectory.UpdateJobAsync(updatedDef, cancellationToken);

        // Start or stop the job timer based on enabled state
        if (enabled)
        {
            EnsureJobTimer(jobName, updatedDef);
        }
        else
        {
            // Disabling removes the timer. A cron tick already in flight finds no timer in
            // RescheduleCronTimer and does not recreate it.
            RemoveJobTimer(jobName);
        }

        _logger.LogInformation("Job {JobName} {State}", jobName, enabled ? "enabled" : "disabled");
        return true;
    }

    public async Task<IReadOnlyList<JobExecution>> GetExecutionHistoryAsync(string? jobName = null, int count = 50, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<JobExecution> redisHistory;
        if (string.IsNullOrEmpty(jobName))
        {
            redisHistory = await _resourceDirectory.GetRecentExecutionsAsync(count, cancellationToken);
        }
        else
        {
            redisHistory = await _resourceDirectory.GetJobExecutionsAsync(jobName, count, cancellationToken);
        }

        // Redis holds only a bounded recent window per job, so older runs may be gone from it.
        // Durable JobExecutionLog is the source of truth — so when Redis alone comes up short of
        // `count`, top up (merge + de-duplicate by ExecutionId, newest first) from SQL.
        if (redisHistory.Count >= count)
            return redisHistory;

        try
        {
            var durable = string.IsNullOrEmpty(jobName)
                ? await _executionRepository.GetRecentExecutionsAsync(count, cancellationToken)
                : await _executionRepository.GetExecutionsAsync(jobName, count, cancellationToken);

            if (durable.Count == 0)
                return redisHistory;

            // Entries from the fast store win on duplicate ExecutionIds; a SQL row is added only
            // if its id was not seen, compared case-insensitively.
            var seen = new HashSet<string>(redisHistory.Select(e => e.ExecutionId), StringComparer.OrdinalIgnoreCase);
            var merged = new List<JobExecution>(redisHistory);
            foreach (var log in durable)
            {
                if (seen.Add(log.ExecutionId))
                    merged.Add(ToJobExecution(log));
            }

            // Sorting again is needed because the merged list puts fast-store entries first,
            // whatever their StartedAt.
            return merged
                .OrderByDescending(e => e.StartedAt)
                .Take(count)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Durable SQL execution-history fallback failed for {JobName}; returning Redis-only history.",
                jobName ?? "(all)");
            return redisHistory;
        }
    }

    private static JobExecution ToJobExecution(NorraTia.Domain.Entities.JobExecutionLog log) => new()
    {
        ExecutionId = log.ExecutionId,
        JobName = log.JobName,
        InstanceId = log.InstanceId,
        MachineName = log.MachineName,
        StartedAt = log.StartedAt,
        CompletedAt = log.CompletedAt,
        Duration = TimeSpan.FromMilliseconds(log.DurationMs),
        Success = log.Success,
        ErrorMessage = log.ErrorMessage,
        ExceptionType = log.ExceptionType,
        OutputSummary = log.OutputSummary,
        OutputDetailJson = log.OutputDetailJson
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Job Scheduler Service starting");
        // Captured before the awaits below, so TriggerJobAsync and the timer callbacks hand runs
        // this token. A trigger that arrives before this line passes a default, never-cancelled
        // token.
        _stoppingToken = stoppingToken;

        // Wait for the host to fully start
        await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);

        try
        {
            // Discover and register all jobs
            await DiscoverAndRegisterJobsAsync(stoppingToken);

            // Start timers for all enabled jobs
            StartJobTimers();

            // Keep the service running until shutdown
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Job Scheduler Service stopping gracefully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in Job Scheduler Service");
            // Rethrown so the host sees the failure. The finally block still disposes timers
            // first.
            throw;
        }
        finally
        {
            // Stop all timers on shutdown
            StopJobTimers();
        }
    }

    private async Task DiscoverAndRegisterJobsAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Discovering scheduled jobs...");

        // Create a scope for resolving jobs
        using var scope = serviceProvider.CreateScope();
        foreach (var job in scope.ServiceProvider.GetServices<IScheduledJob>())
        {
            var definition = JobDefinition.FromJob(job);
            // If two jobs report the same JobName, the later one silently replaces the earlier one
            // in both caches.
            _registeredJobs[job.JobName] = definition;

            // Cache the concrete job type for reliable resolution
            _jobTypeCache[job.JobName] = job.GetType();

            // Register with Redis
            await _resourceDirectory.RegisterJobAsync(definition, cancellationToken);

            _logger.LogInformation("Registered job: {JobName} - {Schedule}",
                job.JobName, definition.ScheduleDescription);
        }

        // Prune Redis job-definition keys that no longer correspond to a registered IScheduledJob
        // (e.g. jobs removed or renamed in a newer app version). RegisterJobAsync only upserts, so
        // without this a stale key would be re-registered forever and surface in the scheduler UI as
        // an orphan.
        await UnregisterStaleJobsAsync(cancellationToken);

        _logger.LogInformation("Registered {Count} scheduled jobs", _registeredJobs.Count);
    }

    /// <summary>
    /// Removes any job definition left in Redis that no longer matches a registered
    /// <see cref="IScheduledJob"/>. Runs once at startup after the registration pass completes.
    /// </summary>
    private async Task UnregisterStaleJobsAsync(CancellationToken cancellationToken)
    {
        // Case-insensitive, while _registeredJobs keys compare case-sensitively. A persisted name
        // that differs only in case from a registered one is therefore kept.
        var currentJobNames = new HashSet<string>(_registeredJobs.Keys, StringComparer.OrdinalIgnoreCase);
        var persistedJobs = await _resourceDirectory.GetAllJobsAsync(cancellationToken);

        foreach (var job in persistedJobs)
        {
            if (!currentJobNames.Contains(job.JobName))
            {
                _logger.LogInformation(
                    "Unregistering stale job definition {JobName}; no matching IScheduledJob is registered in this app version.",
                    job.JobName);
                await _resourceDirectory.UnregisterJobAsync(job.JobName, cancellationToken);
            }
        }
    }

    private void StartJobTimers()
    {
        foreach (var (jobName, definition) in _registeredJobs)
        {
            if (!definition.IsEnabled)
            {
                _logger.LogDebug("Skipping disabled job: {JobName}", jobName);
                continue;
            }

            EnsureJobTimer(jobName, definition);
        }
    }

    private void StopJobTimers()
    {
        foreach (var timer in _jobTimers.Values)
        {
            timer.Dispose();
        }
        _jobTimers.Clear();
    }

    /// <summary>
    /// Timer callback that executes the job.
    /// Timer fires only when a job is due - no polling!
    /// </summary>
    private void OnJobTimerElapsed(object? state)
    {
        if (state is not string jobName)
        {
            return;
        }

        // Discarded task: the timer thread is never blocked. ExecuteJobTimerTickAsync catches all
        // its own exceptions, so none go unobserved.
        _ = ExecuteJobTimerTickAsync(jobName);
    }

    private async Task ExecuteJobTimerTickAsync(string jobName)
    {
        // Guard: do nothing once shutdown has been signalled. Prevents the fire-and-forget
        // callback from acquiring a distributed lock (or even reading _registeredJobs) after
        // the host has begun tearing down its services.
        if (_stoppingToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            if (!_registeredJobs.TryGetValue(jobName, out var jobDef))
            {
                _logger.LogWarning("Timer fired for unknown job: {JobName}", jobName);
                RemoveJobTimer(jobName);
                return;
            }

            // Reschedule the next timer BEFORE any acquire/release logic. If the job is
            // currently disabled we still need the timer to come back up — otherwise the
            // disable → re-enable (SetJobEnabledAsync(true) → EnsureJobTimer) race leaves
            // the job stranded forever because the just-fired tick never schedules a successor.
            if (!string.IsNullOrEmpty(jobDef.CronExpression))
            {
                // Only cron timers need this; interval timers repeat on their own period. This
                // runs before the enabled check, so a disabled cron job's timer keeps cycling
                // until RemoveJobTimer disposes it.
                RescheduleCronTimer(jobName, jobDef);
            }

            if (!jobDef.IsEnabled)
            {
                return;
            }

            var executionId = Guid.NewGuid().ToString("N");

            // RunOnAllInstances means EVERY instance executes the job on each tick, so
            // multi-instance jobs are exempt from distributed locking and rely on their own
            // idempotency. Single-instance jobs keep the distributed lock to prevent duplicate
            // runs across the cluster.
            if (jobDef.RunOnAllInstances)
            {
                // Guard against a locally re-entrant tick for the SAME multi-instance job,
                // while still allowing every instance to run it.
                if (!_locallyRunningJobs.TryAdd(jobName, true))
                {
                    _logger.LogDebug("Multi-instance job {JobName} is already running on this instance, skipping", jobName);
                    return;
                }

                try
                {
                    _logger.LogDebug("Running multi-instance job {JobName} on this instance", jobName);
                    // A null lock tells ExecuteJobInternalAsync there is nothing to release.
                    await ExecuteJobInternalAsync(jobDef, null, executionId, _stoppingToken);
                }
                finally
                {
                    _locallyRunningJobs.TryRemove(jobName, out _);
                }
                return;
            }

            // Single-instance job: distributed locking prevents duplicate runs cluster-wide.
            var lockTtl = CalculateLockTtl(jobDef.ExpectedDuration);
            var distributedLock = await _lockService.TryAcquireLockAsync(jobName, lockTtl, _stoppingToken);

            // A null lock is not reclaimed here, unlike in TriggerJobAsync. An orphaned lock
            // blocks scheduled runs until its TTL expires.
            if (distributedLock == null)
            {
                _logger.LogDebug("Job {JobName} is already running on another instance", jobName);
                return;
            }

            await ExecuteJobInternalAsync(jobDef, distributedLock, executionId, _stoppingToken);
        }
        catch (OperationCanceledException) when (_stoppingToken.IsCancellationRequested)
        {
            // Thrown during host shutdown — nothing to clean up.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling timer tick for job {JobName}", jobName);
        }
    }

    private void EnsureJobTimer(string jobName, JobDefinition definition)
    {
        // Don't (re)arm anything once shutdown has been signalled — otherwise a
        // SetJobEnabledAsync(true) issued during host teardown would plant a Timer that
        // nobody disposes.
        if (_stoppingToken.IsCancellationRequested)
        {
            return;
        }

        // Check then add is not atomic. The TryAdd calls below resolve races by disposing the
        // loser.
        if (_jobTimers.ContainsKey(jobName)) return; // Timer already exists

        var delay = definition.GetDelayUntilNextRun();
        // MaxValue is the "no schedule" signal from GetDelayUntilNextRun, so no timer is planted.
        if (delay == TimeSpan.MaxValue)
        {
            _logger.LogDebug("Job {JobName} has no schedule", jobName);
            return;
        }

        // Use .NET Timer for efficient scheduling - timer fires only when needed
        // No polling, no database queries for ready jobs
        if (definition.Interval.HasValue)
        {
            // Fixed interval: use periodic timer
            // First run happens after delay, then repeats at interval
            var period = definition.Interval.Value;
            if (period < MinimumScheduleInterval)
            {
                period = MinimumScheduleInterval;
            }

            // This also clamps a zero delay for a job that is already due. After a restart, an
            // overdue interval job waits at least 30 seconds.
            if (delay < MinimumScheduleInterval)
            {
                delay = MinimumScheduleInterval;
            }

            var intervalTimer = new Timer(
                OnJobTimerElapsed,
                jobName,
                delay,
                period);

            if (!_jobTimers.TryAdd(jobName, intervalTimer))
            {
                intervalTimer.Dispose();  // Another thread added it first
            }
            else
            {
                _logger.LogDebug("Scheduled job {JobName} - First run in {Delay}, then every {Period}",
                    jobName, delay, period);
            }
        }
        else
        {
            // Cron expression: use one-shot timer that reschedules after each run
            var cronTimer = new Timer(
                OnJobTimerElapsed,
                jobName,
                delay,
                Timeout.InfiniteTimeSpan); // One-shot, will reschedule after each run

            if (!_jobTimers.TryAdd(jobName, cronTimer))
            {
                cronTimer.Dispose();  // Another thread added it first
            }
            else
            {
                _logger.LogDebug("Scheduled cron job {JobName} - First run in {Delay}", jobName, delay);
            }
        }
    }

    private void RescheduleCronTimer(string jobName, JobDefinition definition)
    {
        // Re-armed from the schedule (cron next-occurrence relative to now, see
        // JobDefinition.GetDelayUntilNextRun) before the run starts, so an overrunning run
        // never pushes the next fire further out.
        if (_stoppingToken.IsCancellationRequested)
        {
            return;
        }

        if (!_jobTimers.TryGetValue(jobName, out var timer))
        {
            // Timer was removed (job disabled mid-run); don't recreate it.
            return;
        }

        var nextDelay = definition.GetDelayUntilNextRun();
        if (nextDelay == TimeSpan.MaxValue)
        {
            return;
        }

        try
        {
            // One-shot again (infinite period), so a cron timer never fires twice for one
            // occurrence.
            timer.Change(nextDelay, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // Timer was disposed between TryGetValue and Change (e.g. job deleted
            // while this callback was running). Safe to ignore.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reschedule cron timer for job {JobName}", jobName);
        }
    }

    private void RemoveJobTimer(string jobName)
    {
        if (_jobTimers.TryRemove(jobName, out var timer))
        {
            timer.Dispose();
        }
    }

    private async Task ExecuteJobInternalAsync(
        JobDefinition jobDef,
        IDistributedLock? distributedLock,
        string executionId,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTime.UtcNow;
        var jobName = jobDef.JobName;

        _logger.LogInformation("Starting job execution - Job: {JobName}, Execution: {ExecutionId}",
            jobName, executionId);

        // Mark job as running
        await _resourceDirectory.UpdateJobAsync(
            jobDef.WithStatus(JobStatus.Running),
            cancellationToken);

        // Track in cluster instance service
        _clusterInstance.JobStarted();

        // Sink the job body writes its operational summary into. The job is resolved inside
        // the execution scope and closes over this instance, so the value is available here
        // once ExecuteAsync returns (or throws).
        IJobOutputSink? outputSink = null;

        try
        {
            // Limit concurrent executions via semaphore
            await _executionSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Resolve job from service provider with fresh scope
                using var scope = serviceProvider.CreateScope();
                // Resolved from the same scope as the job, so a scoped sink is the one the job
                // writes to; it is null if none is registered.
                outputSink = scope.ServiceProvider.GetService<IJobOutputSink>();

                // Use cached type for reliable resolution
                IScheduledJob? job = null;
                if (_jobTypeCache.TryGetValue(jobName, out var jobType))
                {
                    job = (IScheduledJob)scope.ServiceProvider.GetRequiredService(jobType);
                }
                else
                {
                    // Fallback: try to find by name
                    var allJobs = scope.ServiceProvider.GetServices<IScheduledJob>();
                    // The fallback matches names case-sensitively. It only applies to names
                    // missing from _jobTypeCache.
                    job = allJobs.FirstOrDefault(j => j.JobName == jobName);
                }

                if (job == null)
                {
                    throw new InvalidOperationException($"Job implementation not found: {jobName}");
                }

                // Create timeout cancellation
                using var timeoutCts = new CancellationTokenSource(jobDef.ExpectedDuration);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                // Execute the job
                await job.ExecuteAsync(linkedCts.Token);

                // Record successful execution
                var completedAt = DateTime.UtcNow;
                var execution = JobExecution.CreateSuccess(jobName, _clusterInstance.InstanceId,
                    Environment.MachineName, startedAt, completedAt, outputSink?.Summary, outputSink?.DetailJson) with { ExecutionId = executionId };
                // CancellationToken.None lets the result be recorded even if shutdown begins after
                // the job finished.
                await _resourceDirectory.RecordExecutionAsync(execution, CancellationToken.None);

                // Update job state
                await _resourceDirectory.UpdateJobAsync(
                    jobDef.WithLastRunNow().WithStatus(JobStatus.Completed),
                    CancellationToken.None);

                // Also save to persistent SQL storage
                var log = NorraTia.Domain.Entities.JobExecutionLog.CreateSuccess(
                    executionId, jobName, _clusterInstance.InstanceId, Environment.MachineName,
                    startedAt, completedAt, "Scheduled", outputSink?.Summary, outputSink?.DetailJson);
                await _executionRepository.RecordExecutionAsync(log, CancellationToken.None);

                _logger.LogInformation("Job completed successfully - Job: {JobName}, Duration: {Duration}ms",
                    jobName, execution.Duration.TotalMilliseconds);
            }
            finally
            {
                _executionSemaphore.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Host shutdown: the run is logged and rethrown with no execution record and no Failed
            // status. The Running status stays set in the directory.
            _logger.LogWarning("Job {JobName} was cancelled", jobName);
            throw;
        }
        catch (Exception ex)
        {
            var completedAt = DateTime.UtcNow;
            var isTransient = NorraTia.Application.Common.TransientSqlDetector.IsTransient(ex);

            // Every failure is recorded. A transient SQL contention error (e.g. a deadlock)
            // will simply retry on the next schedule cycle, so it is logged as a Warning;
            // genuine failures are logged as Error.
            var execution = JobExecution.CreateFailure(jobName, _clusterInstance.InstanceId,
                Environment.MachineName, startedAt, completedAt, ex, outputSink?.Summary, outputSink?.DetailJson) with { ExecutionId = executionId };
            // If any of these recording calls throws, the remaining ones are skipped and the
            // exception escapes to the caller. The finally block still releases the lock.
            await _resourceDirectory.RecordExecutionAsync(execution, CancellationToken.None);

            // Update job state
            await _resourceDirectory.UpdateJobAsync(
                jobDef.WithLastRunNow().WithStatus(JobStatus.Failed),
                CancellationToken.None);

            // Also save to persistent SQL storage
            var log = NorraTia.Domain.Entities.JobExecutionLog.CreateFailure(
                executionId, jobName, _clusterInstance.InstanceId, Environment.MachineName,
                startedAt, completedAt, ex, "Scheduled", outputSink?.Summary, outputSink?.DetailJson);
            await _executionRepository.RecordExecutionAsync(log, CancellationToken.None);

            if (isTransient)
            {
                _logger.LogWarning(
                    "Job hit transient SQL error (will retry next cycle) - Job: {JobName}, Error: {Error}",
                    jobName, ex.Message);
            }
            else
            {
                _logger.LogError(ex, "Job failed - Job: {JobName}, Error: {Error}",
                    jobName, ex.Message);
            }
        }
        finally
        {
            // Decrement job count in cluster instance service
            _clusterInstance.JobCompleted();

            // Transient progress is per-run; clear it once this run is over
            // (success, failure, or cancel).
            await _progressStore.ClearAsync(jobName, CancellationToken.None);

            if (distributedLock != null)
            {
                try
                {
                    // Release failures are only logged. The TTL eventually frees the lock.
                    await distributedLock.ReleaseAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error releasing lock for job {JobName}", jobName);
                }
            }
        }
    }

    /// <summary>
    /// True only when we have a CONFIRMED lock holder and it is no longer one of the
    /// active instances — i.e. the job it was running has been orphaned by an instance death
    /// (e.g. a deploy that killed the holding process mid-run). Never reclaims on uncertainty:
    /// an unknown holder (legacy lock without holder info) or a failed instance-registry read is
    /// treated as "not dead" so we never steal a lock from a live job.
    /// </summary>
    private async Task<bool> IsLockHolderDeadAsync(string? holderInstanceId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(holderInstanceId))
        {
            return false;
        }

        try
        {
            var active = await _resourceDirectory.GetActiveInstancesAsync(cancellationToken);
            // The holder is dead only if it is missing from the active list. An empty list
            // therefore marks every holder as dead.
            return !active.Any(i => string.Equals(i.InstanceId, holderInstanceId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not verify lock-holder liveness for {Holder}; not reclaiming.", holderInstanceId);
            return false;
        }
    }

    /// <summary>
    /// Calculates lock TTL based on expected duration.
    /// Adds buffer to handle job execution variations.
    /// </summary>
    private static TimeSpan CalculateLockTtl(TimeSpan expectedDuration)
    {
        // Lock should expire shortly after expected max duration
        var multiplied = TimeSpan.FromTicks(expectedDuration.Ticks * LockBufferMultiplier.Ticks);
        // A one-minute floor applies, so a 20-second expected duration gives 1 minute rather than
        // 40 seconds. Expected durations above about TimeSpan.MaxValue / 2 overflow the tick
        // multiplication.
        return multiplied < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : multiplied;
    }

    public override void Dispose()
    {
        // The semaphore is disposed while fire-and-forget runs may still hold it; their later
        // Release calls would then throw.
        _executionSemaphore.Dispose();
        base.Dispose();
    }
}
