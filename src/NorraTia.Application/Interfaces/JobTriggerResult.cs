/*
 * Immutable outcome of a job trigger request. Its static factories each set Code together with a
 * matching Success flag and message, so callers can branch on Code.
 */
namespace NorraTia.Application.Interfaces;

public sealed record JobTriggerResult
{
    public bool Success { get; init; }
    public string? ExecutionId { get; init; }
    public string? ExecutingInstanceId { get; init; }
    public string? ErrorMessage { get; init; }
    public JobTriggerResultCode Code { get; init; }

    /// <summary>
    /// Only this factory sets ExecutionId and leaves ErrorMessage null.
    /// </summary>
    public static JobTriggerResult Succeeded(string executionId, string instanceId) =>
        new() { Success = true, ExecutionId = executionId, ExecutingInstanceId = instanceId, Code = JobTriggerResultCode.Triggered };

    /// <summary>
    /// This failure still reports ExecutingInstanceId, which names the instance holding the running
    /// job.
    /// </summary>
    public static JobTriggerResult AlreadyRunning(string instanceId) =>
        new() { Success = false, ExecutingInstanceId = instanceId, ErrorMessage = "Job is already running on another instance.", Code = JobTriggerResultCode.AlreadyRunning };

    public static JobTriggerResult NotFound(string jobName) =>
        new() { Success = false, ErrorMessage = $"Job '{jobName}' not found.", Code = JobTriggerResultCode.NotFound };

    public static JobTriggerResult Disabled(string jobName) =>
        new() { Success = false, ErrorMessage = $"Job '{jobName}' is disabled.", Code = JobTriggerResultCode.Disabled };

    /// <summary>
    /// ExecutionId and ExecutingInstanceId stay null here, and the caller's message is used
    /// unchanged.
    /// </summary>
    public static JobTriggerResult Error(string message) =>
        new() { Success = false, ErrorMessage = message, Code = JobTriggerResultCode.Error };
}
