/*
 * Runs as a hosted background service. At start it registers this process in the directory, then
 * every 15 seconds renews the entry with a 45-second lifetime, three heartbeat intervals. Job code
 * calls JobStarted and JobCompleted around each run; the counters change through interlocked
 * operations and are read into every snapshot sent. If a heartbeat finds the entry gone or lapsed,
 * the service registers again. On stop it ends the loop first, then removes its entry.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Scheduling;

/// <summary>
/// Identity of this process in the job cluster: registers it in the global resource directory,
/// keeps the registration alive with heartbeats carrying the job counts, and removes it on stop.
/// </summary>
public class ClusterInstanceService : BackgroundService
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Three times the heartbeat interval, so the registration lapses only after heartbeats have
    /// stopped for about that long.
    /// </summary>
    private static readonly TimeSpan HeartbeatTtl = TimeSpan.FromSeconds(45);

    private readonly IGlobalResourceDirectory _directory;
    private readonly ILogger<ClusterInstanceService> _logger;
    private readonly DateTime _startedAt = DateTime.UtcNow;
    /// <summary>
    /// Current number of running jobs; it rises in JobStarted and falls in JobCompleted.
    /// </summary>
    private int _activeJobs;
    /// <summary>
    /// Only ever grows: each JobStarted adds one, and nothing subtracts.
    /// </summary>
    private long _totalExecutions;

    public ClusterInstanceService(IGlobalResourceDirectory directory, ILogger<ClusterInstanceService> logger)
    {
        _directory = directory;
        _logger = logger;
    }

    /// <summary>Unique for this process: machine name plus a random suffix.</summary>
    public string InstanceId { get; } = $"{Environment.MachineName}-{Guid.NewGuid():N}";

    /// <summary>
    /// Must be paired with one JobCompleted per run, or ActiveJobs stays too high in later
    /// snapshots.
    /// </summary>
    public void JobStarted()
    {
        Interlocked.Increment(ref _activeJobs);
        Interlocked.Increment(ref _totalExecutions);
    }

    public void JobCompleted() => Interlocked.Decrement(ref _activeJobs);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Outside the try below, so a failure of the first registration leaves ExecuteAsync with
        // the exception and the heartbeat loop never starts.
        await _directory.RegisterInstanceAsync(InstanceId, Snapshot(), HeartbeatTtl, stoppingToken);
        _logger.LogInformation("Cluster instance {InstanceId} registered", InstanceId);

        using var timer = new PeriodicTimer(HeartbeatInterval);
        // Cancelling stoppingToken makes WaitForNextTickAsync throw OperationCanceledException,
        // and that ends the loop; the catch below lets it pass.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false) is true)
        {
            try
            {
                // A false heartbeat means the entry lapsed or was removed, for example by another
                // instance purging expired rows, so a full registration is written with a fresh
                // snapshot.
                if (!await _directory.HeartbeatInstanceAsync(InstanceId, Snapshot(), HeartbeatTtl, stoppingToken))
                    await _directory.RegisterInstanceAsync(InstanceId, Snapshot(), HeartbeatTtl, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The loop keeps running after a failed heartbeat; if failures go on for longer
                // than the TTL, the entry lapses until a later heartbeat succeeds and registers
                // again.
                _logger.LogWarning(ex, "Heartbeat of cluster instance {InstanceId} failed", InstanceId);
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // base.StopAsync cancels the loop and waits for it, so no heartbeat can register the
        // instance again after it unregisters.
        await base.StopAsync(cancellationToken);
        await _directory.UnregisterInstanceAsync(InstanceId, cancellationToken);
    }

    /// <summary>
    /// The environment defaults to "Production" when DOTNET_ENVIRONMENT is unset. Version is empty
    /// when the assembly has none. The long is read with Interlocked.Read so a 32-bit process
    /// cannot see a torn value.
    /// </summary>
    private ClusterInstanceInfo Snapshot() => new()
    {
        InstanceId = InstanceId,
        MachineName = Environment.MachineName,
        Environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production",
        Version = typeof(ClusterInstanceService).Assembly.GetName().Version?.ToString() ?? string.Empty,
        StartedAt = _startedAt,
        LastHeartbeat = DateTime.UtcNow,
        ActiveJobs = Volatile.Read(ref _activeJobs),
        TotalExecutions = Interlocked.Read(ref _totalExecutions)
    };
}
