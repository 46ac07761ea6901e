using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks execution history for scheduled background jobs.
/// Records execution start time, completion time, duration, and success/failure status.
/// Enables role-based access for monitoring job health and troubleshooting failures.
/// </summary>
public class JobExecutionLog : BaseEntity
{
    /// <summary>Unique identifier for this job execution (generated per run)</summary>
    public string ExecutionId { get; private set; } = string.Empty;

    /// <summary>Name of the scheduled job (e.g., "cleanup-password-reset-tokens")</summary>
    public string JobName { get; private set; } = string.Empty;

    /// <summary>Job instance identifier from hosting environment (e.g., "production", "staging")</summary>
    public string InstanceId { get; private set; } = string.Empty;

    /// <summary>Machine/container name that executed the job</summary>
    public string MachineName { get; private set; } = string.Empty;

    /// <summary>Job start timestamp (UTC)</summary>
    public DateTime StartedAt { get; private set; }

    /// <summary>Job completion timestamp (UTC), null if still running or crashed</summary>
    public DateTime? CompletedAt { get; private set; }

    /// <summary>Execution duration in milliseconds, null if still running</summary>
    public double DurationMs { get; private set; }

    /// <summary>Whether job executed successfully without exceptions</summary>
    public bool Success { get; private set; }

    /// <summary>Exception message if job failed, null if successful</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>Full exception type name if job failed, null if successful</summary>
    public string? ExceptionType { get; private set; }

    /// <summary>Exception stack trace (truncated to 4000 chars), null if successful</summary>
    public string? StackTrace { get; private set; }

    /// <summary>Job execution trigger type (Scheduled, Manual, Retry)</summary>
    public string TriggerType { get; private set; } = "Scheduled";

    /// <summary>
    /// Brief human-readable result summary (e.g., "Auto-assigned 3 enforcement changes").
    /// Null when job doesn't report meaningful output.
    /// </summary>
    public string? OutputSummary { get; private set; }

    /// <summary>
    /// Structured JSON detail of what the job did — row IDs changed, warning codes, etc.
    /// Consumed by the audit dashboard via expandable row.
    /// </summary>
    public string? OutputDetailJson { get; private set; }

    /// <summary>
    /// Applies to the stack trace only; ErrorMessage and OutputDetailJson are stored at full
    /// length.
    /// </summary>
    private const int MaxStackTraceLength = 4000;


    /// <summary>
    /// For EF only; runs are created through CreateSuccess or CreateFailure.
    /// </summary>
    private JobExecutionLog() { } // EF

    /// <summary>
    /// Creates an execution log for a successful job run.
    /// </summary>
    /// <param name="executionId">Unique run identifier</param>
    /// <param name="jobName">Human-readable job name</param>
    /// <param name="instanceId">Environment instance (e.g., "production")</param>
    /// <param name="machineName">Container/machine name</param>
    /// <param name="startedAt">Job start time (UTC)</param>
    /// <param name="completedAt">Job end time (UTC)</param>
    /// <param name="triggerType">What triggered the job (Scheduled, Manual, Retry)</param>
    /// <param name="outputSummary">Optional human-readable result summary</param>
    /// <param name="outputDetailJson">Optional structured JSON detail about what the job did</param>
    public static JobExecutionLog CreateSuccess(
        string executionId,
        string jobName,
        string instanceId,
        string machineName,
        DateTime startedAt,
        DateTime completedAt,
        string triggerType = "Scheduled",
        string? outputSummary = null,
        string? outputDetailJson = null)
    {
        // No validation: empty strings are accepted. DurationMs comes out negative if completedAt
        // is before startedAt, e.g. 10:00:01 -> 10:00:00 gives -1000.
        return new JobExecutionLog
        {
            ExecutionId = executionId,
            JobName = jobName,
            InstanceId = instanceId,
            MachineName = machineName,
            StartedAt = startedAt,
            CompletedAt = completedAt,
            DurationMs = (completedAt - startedAt).TotalMilliseconds,
            Success = true,
            TriggerType = triggerType,
            OutputSummary = outputSummary,
            OutputDetailJson = outputDetailJson,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = "System"
        };
    }

    /// <summary>
    /// Creates an execution log for a failed job run.
    /// </summary>
    /// <param name="executionId">Unique run identifier</param>
    /// <param name="jobName">Human-readable job name</param>
    /// <param name="instanceId">Environment instance (e.g., "production")</param>
    /// <param name="machineName">Container/machine name</param>
    /// <param name="startedAt">Job start time (UTC)</param>
    /// <param name="completedAt">Job end time (UTC)</param>
    /// <param name="exception">Exception that caused the failure</param>
    /// <param name="triggerType">What triggered the job (Scheduled, Manual, Retry)</param>
    /// <param name="outputSummary">Optional human-readable result summary</param>
    /// <param name="outputDetailJson">Optional structured JSON detail about what the job did</param>
    public static JobExecutionLog CreateFailure(
        string executionId,
        string jobName,
        string instanceId,
        string machineName,
        DateTime startedAt,
        DateTime completedAt,
        Exception exception,
        string triggerType = "Scheduled",
        string? outputSummary = null,
        string? outputDetailJson = null)
    {
        // Truncate stack trace to prevent excessive database storage
        var truncatedStackTrace = exception.StackTrace?.Length > MaxStackTraceLength
            ? exception.StackTrace[..MaxStackTraceLength]
            : exception.StackTrace;

        // ExceptionType uses Name, not FullName, so namespace information is dropped. Only the
        // top-level exception is captured; inner exceptions are not recorded.
        return new JobExecutionLog
        {
            ExecutionId = executionId,
            JobName = jobName,
            InstanceId = instanceId,
            MachineName = machineName,
            StartedAt = startedAt,
            CompletedAt = completedAt,
            DurationMs = (completedAt - startedAt).TotalMilliseconds,
            Success = false,
            ErrorMessage = exception.Message,
            ExceptionType = exception.GetType().Name,
            StackTrace = truncatedStackTrace,
            TriggerType = triggerType,
            OutputSummary = outputSummary,
            OutputDetailJson = outputDetailJson,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = "System"
        };
    }
}
