/*
 * Immutable record types for cluster state: a per-instance snapshot and a cluster-wide health
 * summary, both plain data with init-only properties.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>Snapshot of an instance registered in the cluster.</summary>
public sealed record ClusterInstanceInfo
{
    /// <summary>
    /// Each string field defaults to empty rather than null when an initializer leaves it out.
    /// </summary>
    public string InstanceId { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string Environment { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime LastHeartbeat { get; init; }
    public bool IsLeader { get; init; }
    public int ActiveJobs { get; init; }
    public long TotalExecutions { get; init; }
}

/// <summary>Aggregate health summary for the cluster.</summary>
public sealed record ClusterHealthStatus
{
    public bool IsHealthy { get; init; }
    public int ActiveInstances { get; init; }
    public int RegisteredJobs { get; init; }
    public int RunningJobs { get; init; }
    public int FailedJobsLastHour { get; init; }
    public string? LeaderInstanceId { get; init; }
    /// <summary>
    /// Set to the UTC time at construction unless the initializer sets it.
    /// </summary>
    public DateTime QueriedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
