namespace NorraTia.Domain.Entities;

/// <summary>
/// One entry of the job cluster's shared directory: an instance registration, the leadership
/// lease, a job definition or a recent job execution, held as JSON under its kind and name.
/// </summary>
public class ClusterDirectoryEntry
{
    /// <summary>Entry kind ("Instance", "Leader", "Job", "Execution").</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>Instance id, job name or execution id, unique within the kind.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Job an execution entry belongs to; null for the other kinds.</summary>
    public string? JobName { get; set; }

    /// <summary>JSON of the entry; the leader entry holds the leading instance id.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>When the entry lapses (UTC); null for entries that do not expire.</summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>Last write (UTC); for an execution, its start time.</summary>
    public DateTime Timestamp { get; set; }
}
