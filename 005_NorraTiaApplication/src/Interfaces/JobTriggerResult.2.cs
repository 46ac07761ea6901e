namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of a job trigger operation.
/// </summary>
public record JobTriggerResult(
    string JobName,
    JobTriggerResultCode Code,
    string Message,
    string? EffectiveCron);

/// <summary>
/// Only Triggered means a run was started; the other codes mean it was not.
/// </summary>
public enum JobTriggerResultCode
{
    Triggered,
    AlreadyRunning,
    NotFound,
    Disabled,
    Error,
}
