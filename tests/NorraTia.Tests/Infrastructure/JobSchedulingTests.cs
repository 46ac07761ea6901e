/*
 * Exercises the job scheduler and its database-backed stores on in-memory TenantDbContext
 * factories. A lock service that grants every request stands in for the distributed lock, and a
 * job that always throws supplies a failure. The first test starts the scheduler, waits for the
 * job to be known, triggers it, and waits for the execution row. It then checks the failure in the
 * repository, the directory and the merged history. The remaining tests call
 * DatabaseGlobalResourceDirectory directly to cover leadership leases, instance heartbeats and
 * per-job execution retention.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Jobs;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Repositories;
using NorraTia.Infrastructure.Scheduling;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The job scheduler over the database-backed resource directory and execution repository: a
/// triggered run is recorded in both, and the cluster's leadership lease goes to one instance.
/// </summary>
public class JobSchedulingTests
{
    /// <summary>
    /// Scheduled job that is always enabled. ExecuteAsync throws synchronously, and the message and
    /// exception type are what the failure record must carry.
    /// </summary>
    private sealed class FailingJob : IScheduledJob
    {
        public string JobName => "failing-job";
        public string CronExpression => "0 3 * * *";
        public TimeSpan? Interval => null;
        public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(1);
        public bool IsEnabled => true;
        public string Description => "Fails every run";
        public Task ExecuteAsync(CancellationToken cancellationToken) => throw new InvalidOperationException("track warrant missing");
    }

    /// <summary>Grants every lock; the scheduler's Redis lock needs a server.</summary>
    private sealed class GrantingLocks : IDistributedLockService
    {
        /// <summary>
        /// Lock handle that always reports itself valid for one minute from acquisition. Extend
        /// succeeds, and release and dispose do nothing.
        /// </summary>
        private sealed class Lock(string key) : IDistributedLock
        {
            public string ResourceKey => key;
            public string LockToken => key;
            public DateTime AcquiredAt { get; } = DateTime.UtcNow;
            public DateTime ExpiresAt => AcquiredAt.AddMinutes(1);
            public bool IsValid => true;
            public Task<bool> ExtendAsync(TimeSpan extension, CancellationToken cancellationToken = default) => Task.FromResult(true);
            public Task ReleaseAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
            public void Dispose() { }
        }

        /// <summary>
        /// Never refuses, so every acquire attempt gets a fresh lock and no run is skipped for want
        /// of one.
        /// </summary>
        public Task<IDistributedLock?> TryAcquireLockAsync(string resourceKey, TimeSpan lockTtl, CancellationToken cancellationToken = default) =>
            Task.FromResult<IDistributedLock?>(new Lock(resourceKey));
        /// <summary>
        /// The status queries always report no lock, no holder, and a failed force release.
        /// </summary>
        public Task<bool> IsLockedAsync(string resourceKey, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<string?> GetLockHolderAsync(string resourceKey, CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
        public Task<bool> ForceReleaseLockAsync(string resourceKey, string expectedHolderInstanceId, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }

    /// <summary>
    /// Each call uses a new random database name, so the tests share no rows.
    /// </summary>
    private static InMemoryTenantContexts NewDatabase() =>
        new(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);

    [Fact]
    public async Task A_triggered_run_that_fails_is_recorded_once_in_the_directory_and_the_execution_log()
    {
        var contexts = NewDatabase();
        var directory = new DatabaseGlobalResourceDirectory(contexts);
        var repository = new JobExecutionRepository(contexts);
        // The job is registered both as itself and as IScheduledJob, both scoped.
        var services = new ServiceCollection().AddScoped<FailingJob>().AddScoped<IScheduledJob, FailingJob>().BuildServiceProvider();
        var cluster = new ClusterInstanceService(directory, NullLogger<ClusterInstanceService>.Instance);
        var scheduler = new JobSchedulerService(services, directory, new GrantingLocks(), repository,
            new NullJobProgressStore(), cluster, NullLogger<JobSchedulerService>.Instance);

        await scheduler.StartAsync(CancellationToken.None);
        // StartAsync does not wait for the job to appear in the directory, so the test polls up to
        // 100 times at 100 ms until a status exists before triggering.
        for (var i = 0; i < 100 && await scheduler.GetJobStatusAsync("failing-job") == null; i++)
            await Task.Delay(100);
        var trigger = await scheduler.TriggerJobAsync("failing-job");
        // The run happens in the background. The test polls up to 100 times at 50 ms until the
        // repository holds an execution row.
        for (var i = 0; i < 100 && (await repository.GetExecutionsAsync("failing-job")).Count == 0; i++)
            await Task.Delay(50);
        await scheduler.StopAsync(CancellationToken.None);

        Assert.True(trigger.Success);
        var log = Assert.Single(await repository.GetRecentFailuresAsync());
        // The durable row carries the trigger's execution id and the thrown exception's message
        // and type name.
        Assert.Equal((trigger.ExecutionId, "track warrant missing", "InvalidOperationException"), (log.ExecutionId, log.ErrorMessage, log.ExceptionType));
        // With zero successful runs and one failed run in the past hour, the stats are 0 and 1.
        Assert.Equal((0, 1), await repository.GetExecutionStatsAsync("failing-job", DateTime.UtcNow.AddHours(-1)));
        Assert.Null(await repository.GetLastSuccessfulExecutionAsync("failing-job"));
        Assert.Equal(JobStatus.Failed, (await directory.GetJobAsync("failing-job"))!.Status);
        // The directory's entry and the durable row carry one execution id, so the history merges them.
        var history = Assert.Single(await scheduler.GetExecutionHistoryAsync("failing-job"));
        Assert.Equal(trigger.ExecutionId, history.ExecutionId);
        // The directory's cluster health counts the same single failure within the last hour.
        Assert.Equal(1, (await directory.GetClusterHealthAsync()).FailedJobsLastHour);
    }

    [Fact]
    public async Task One_leadership_lease_the_second_instance_is_refused_until_the_lease_lapses()
    {
        var directory = new DatabaseGlobalResourceDirectory(NewDatabase());
        // Both instances register with a one-minute time to live before either asks for the lease.
        foreach (var id in new[] { "yard-a", "yard-b" })
            await directory.RegisterInstanceAsync(id, new ClusterInstanceInfo { InstanceId = id }, TimeSpan.FromMinutes(1));

        Assert.True(await directory.TryBecomeLeaderAsync("yard-a", TimeSpan.FromMinutes(1)));
        // yard-b is refused while yard-a holds a live lease.
        Assert.False(await directory.TryBecomeLeaderAsync("yard-b", TimeSpan.FromMinutes(1)));
        // The active instance list marks yard-a as the leader.
        Assert.Equal("yard-a", (await directory.GetActiveInstancesAsync()).Single(i => i.IsLeader).InstanceId);

        // The holder renews with no time left: the lease lapses and the other instance takes it.
        Assert.True(await directory.TryBecomeLeaderAsync("yard-a", TimeSpan.Zero));
        // After the zero-length renewal, no leader is reported.
        Assert.Null(await directory.GetLeaderAsync());
        Assert.True(await directory.TryBecomeLeaderAsync("yard-b", TimeSpan.FromMinutes(1)));
        // Cluster health reports the new holder as leader.
        Assert.Equal("yard-b", (await directory.GetClusterHealthAsync()).LeaderInstanceId);
    }

    [Fact]
    public async Task A_lapsed_or_unregistered_instance_heartbeat_is_refused_so_it_registers_again()
    {
        var directory = new DatabaseGlobalResourceDirectory(NewDatabase());
        var info = new ClusterInstanceInfo { InstanceId = "yard-a" };
        await directory.RegisterInstanceAsync("yard-a", info, TimeSpan.FromMinutes(1));
        // A heartbeat with a zero time to live is accepted, but it leaves the registration already
        // expired.
        Assert.True(await directory.HeartbeatInstanceAsync("yard-a", info, TimeSpan.Zero));

        // The expired instance no longer counts as active.
        Assert.Empty(await directory.GetActiveInstancesAsync());
        // A heartbeat does not revive a lapsed registration. It returns false, leaving the caller
        // to register again.
        Assert.False(await directory.HeartbeatInstanceAsync("yard-a", info, TimeSpan.FromMinutes(1)));

        await directory.RegisterInstanceAsync("yard-a", info, TimeSpan.FromMinutes(1));
        await directory.UnregisterInstanceAsync("yard-a");
        // After unregistering, the heartbeat is refused in the same way.
        Assert.False(await directory.HeartbeatInstanceAsync("yard-a", info, TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public async Task The_directory_keeps_the_newest_executions_of_a_job_within_its_window()
    {
        var directory = new DatabaseGlobalResourceDirectory(NewDatabase());
        var start = DateTime.UtcNow.AddDays(-1);
        // Records ExecutionWindow + 1 runs of one job, one minute apart. For a window of 10 that
        // is 11 runs, at minutes 0 to 10.
        for (var i = 0; i <= DatabaseGlobalResourceDirectory.ExecutionWindow; i++)
            await directory.RecordExecutionAsync(JobExecution.CreateSuccess("yard-sweep", "yard-a", "host", start.AddMinutes(i), start.AddMinutes(i)));
        await directory.RecordExecutionAsync(JobExecution.CreateSuccess("car-count", "yard-a", "host", start, start));

        // Asks for up to 1000 executions.
        var kept = await directory.GetJobExecutionsAsync("yard-sweep", 1000);
        // Exactly one run beyond the window is dropped.
        Assert.Equal(DatabaseGlobalResourceDirectory.ExecutionWindow, kept.Count);
        // The last entry is the run at minute 1, so the list is newest first and the minute-0 run
        // was the one trimmed.
        Assert.Equal(start.AddMinutes(1), kept[^1].StartedAt);
        // The other job's single run is untouched, so retention is applied per job name.
        Assert.Single(await directory.GetJobExecutionsAsync("car-count"));
    }
}
