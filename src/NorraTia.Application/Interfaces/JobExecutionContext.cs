namespace NorraTia.Application.Interfaces;

/// <summary>
/// Context passed to the job during execution.
/// Contains all state carrying from previous runs and available dependencies.
/// </summary>
public class JobExecutionContext
{
    /// <summary>
    /// Identifies the job; defaults to empty, never null.
    /// </summary>
    public string JobName { get; set; } = string.Empty;

    /// <summary>
    /// Arguments from AgentTask.Payload, deserialized at runtime.
    /// </summary>
    public Dictionary<string, string?>? Args { get; set; }

    /// <summary>
    /// Unique identifier for this run instance.
    /// </summary>
    public string RunId { get; set; } = string.Empty;

    /// <summary>
    /// When this run was triggered.
    /// </summary>
    public DateTime TriggeredAt { get; set; }

    /// <summary>
    /// Number of consecutive failures from previous runs. Used for backoff.
    /// </summary>
    public int ConsecutiveFailures { get; set; }

    /// <summary>
    /// Last error message from previous failure, if any.
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Last successful execution time.
    /// </summary>
    public DateTime? LastSuccessAt { get; set; }

    /// <summary>
    /// Timeout token — cancelled when the job exceeds its timeout.
    /// </summary>
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
}
