using NorraTia.Application.Jobs;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Global resource directory interface for cross-instance coordination.
/// Implementations may use a shared database, Redis, or other backing store.
/// </summary>
public interface IGlobalResourceDirectory
{
    // ── Instance Registry Operations ─────────────────────────────────────

    /// <summary>
    /// Register or update an instance for cluster coordination
    /// </summary>
    Task RegisterInstanceAsync(string instanceId, ClusterInstanceInfo metadata, 
        TimeSpan heartbeatTtl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extend the TTL for an existing instance registration (heartbeat)
    /// </summary>
    Task<bool> HeartbeatInstanceAsync(string instanceId, ClusterInstanceInfo metadata, 
        TimeSpan heartbeatTtl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unregister an instance from coordination
    /// </summary>
    Task UnregisterInstanceAsync(string instanceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all currently active instances from the shared registry
    /// </summary>
    Task<IReadOnlyList<ClusterInstanceInfo>> GetActiveInstancesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the current cluster leader instance ID, if any
    /// </summary>
    Task<string?> GetLeaderAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Attempt to become cluster leader (race-safe compare-and-swap)
    /// </summary>
    Task<bool> TryBecomeLeaderAsync(string instanceId, TimeSpan leadershipTtl,
        CancellationToken cancellationToken = default);

    // ── Job Definition Operations ─────────────────────────────────

    /// <summary>
    /// Register a shared job definition across the cluster
    /// </summary>
    Task RegisterJobAsync(JobDefinition definition, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update an existing job definition (e.g., enable/disable, status)
    /// </summary>
    Task UpdateJobAsync(JobDefinition definition, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a job definition from the cluster
    /// </summary>
    Task UnregisterJobAsync(string jobName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all registered job definitions
    /// </summary>
    Task<IReadOnlyList<JobDefinition>> GetAllJobsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific job definition by name
    /// </summary>
    Task<JobDefinition?> GetJobAsync(string jobName, CancellationToken cancellationToken = default);

    // ── Execution Tracking Operations ───────────────────────────

    /// <summary>
    /// Record a job execution for cluster-wide tracking
    /// </summary>
    Task RecordExecutionAsync(JobExecution execution, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get execution history for a specific job
    /// </summary>
    Task<IReadOnlyList<JobExecution>> GetJobExecutionsAsync(string jobName, int count = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get recent executions across all jobs
    /// </summary>
    Task<IReadOnlyList<JobExecution>> GetRecentExecutionsAsync(int count = 100,
        CancellationToken cancellationToken = default);

    // ── Cluster Health Operations ────────────────────────────────

    /// <summary>
    /// Get overall cluster health status
    /// </summary>
    Task<ClusterHealthStatus> GetClusterHealthAsync(CancellationToken cancellationToken = default);
}
