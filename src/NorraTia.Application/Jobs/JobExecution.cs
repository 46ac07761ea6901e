namespace NorraTia.Application.Jobs;

/// <summary>
/// Immutable record of a single job execution.
/// </summary>
public sealed record JobExecution
{
    /// <summary>
    /// Unique identifier for this execution instance.
    /// </summary>
    public string ExecutionId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Name of the job that was executed.
    /// </summary>
    public string JobName { get; init; } = string.Empty;

    /// <summary>
    /// Identifier of the instance/server that executed the job.
    /// For multi-instance deployments, use this to identify which server ran the job.
    /// </summary>
    public string InstanceId { get; init; } = string.Empty;

    /// <summary>
    /// Machine name where the job executed (server hostname).
    /// </summary>
    public string MachineName { get; init; } = string.Empty;

    /// <summary>
    /// When the job started executing (UTC).
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// When the job completed executing (UTC). Null if still running.
    /// </summary>
    public DateTime? CompletedAt { get; init; }

    /// <summary>
    /// Total execution duration.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Whether the execution succeeded without errors.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Error message if the execution failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Exception type name if the execution failed.
    /// </summary>
    public string? ExceptionType { get; init; }

    /// <summary>
    /// One-line summary of the job's output (counts, action taken). Null when the job reported no output.
    /// </summary>
    public string? OutputSummary { get; init; }

    /// <summary>
    /// Raw JSON document with the job's structured output. Null when the job reported no output.
    /// </summary>
    public string? OutputDetailJson { get; init; }

    /// <summary>
    /// Whether the job reported any output for this run.
    /// </summary>
    public bool HasOutput => !string.IsNullOrWhiteSpace(OutputSummary) || !string.IsNullOrWhiteSpace(OutputDetailJson);

    /// <summary>
    /// Human-readable duration.
    /// </summary>
    public string DurationDisplay => Duration.TotalMilliseconds switch
    {
        < 1000 => $"{Duration.TotalMilliseconds:F0}ms",
        < 60000 => $"{Duration.TotalSeconds:F1}s",
        _ => $"{Duration.TotalMinutes:F1}m"
    };

    /// <summary>
    /// Time ago display.
    /// </summary>
    public string TimeAgo
    {
        get
        {
            // Uses the current UTC clock on every read, so the text changes over time; StartedAt
            // is expected in UTC or the span is off by the local offset.
            var span = DateTime.UtcNow - StartedAt;

            // A start in the future gives a negative span, which falls into "just now".
            if (span.TotalMinutes < 1)
                return "just now";
            // Thresholds cascade, so 59.9 minutes reads "59m ago" and 90 minutes falls through to
            // "1h ago".
            if (span.TotalMinutes < 60)
                return $"{(int)span.TotalMinutes}m ago";
            // Casts truncate rather than round: 47.5 hours shows "1d ago" via the day branch, and
            // 23.9 hours shows "23h ago".
            if (span.TotalHours < 24)
                return $"{(int)span.TotalHours}h ago";

            // Anything from 24 hours up is whole days, so 71 hours reads "2d ago".
            return $"{(int)span.TotalDays}d ago";
        }
    }

    /// <summary>
    /// Create a successful execution record.
    /// </summary>
    public static JobExecution CreateSuccess(
        string jobName,
        string instanceId,
        string machineName,
        DateTime startedAt,
        DateTime completedAt,
        string? outputSummary = null,
        string? outputDetailJson = null) => new()
    {
        JobName = jobName,
        InstanceId = instanceId,
        MachineName = machineName,
        StartedAt = startedAt,
        CompletedAt = completedAt,
        Duration = completedAt - startedAt,
        Success = true,
        OutputSummary = outputSummary,
        OutputDetailJson = outputDetailJson
    };

    /// <summary>
    /// Create a failed execution record.
    /// </summary>
    public static JobExecution CreateFailure(
        string jobName,
        string instanceId,
        string machineName,
        DateTime startedAt,
        DateTime completedAt,
        Exception exception,
        string? outputSummary = null,
        string? outputDetailJson = null) => new()
    {
        JobName = jobName,
        InstanceId = instanceId,
        MachineName = machineName,
        StartedAt = startedAt,
        CompletedAt = completedAt,
        Duration = completedAt - startedAt,
        Success = false,
        ErrorMessage = exception.Message,
        ExceptionType = exception.GetType().Name,
        OutputSummary = outputSummary,
        OutputDetailJson = outputDetailJson
    };
}
