namespace NorraTia.Application.Jobs;

/// <summary>
/// A point-in-time progress snapshot for a job that is currently executing. Transient — the
/// in-memory store holds the latest snapshot per job while it runs and drops it on completion.
/// </summary>
public sealed record JobProgress
{
    /// <summary>Name of the job reporting progress.</summary>
    public string JobName { get; init; } = string.Empty;

    /// <summary>Unique ID of the current execution, matching the run's <see cref="JobExecution.ExecutionId"/>.</summary>
    public string ExecutionId { get; init; } = string.Empty;

    /// <summary>One-line progress summary, e.g. "42 of 150 batches processed".</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Optional structured detail (raw JSON) exposed by the jobs UI.</summary>
    public string? DetailJson { get; init; }

    /// <summary>When this snapshot was captured (UTC).</summary>
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}
