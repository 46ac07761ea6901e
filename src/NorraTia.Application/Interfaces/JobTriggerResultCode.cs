/*
 * Outcome codes for a job trigger request; the default value is Triggered, which is 0.
 */
namespace NorraTia.Application.Interfaces;

public enum JobTriggerResultCode
{
    Triggered,
    AlreadyRunning,
    NotFound,
    Disabled,
    Error,
}
