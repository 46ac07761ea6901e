namespace NorraTia.Application.Jobs;

/// <summary>
/// Lifecycle status for a scheduled job.
/// </summary>
public enum JobStatus
{
    /// <summary>
    /// The job is currently not running and has not started since the API process launched.
    /// </summary>
    Idle,

    /// <summary>
    /// The job is actively executing.
    /// </summary>
    Running,

    /// <summary>
    /// The most recent execution finished successfully.
    /// </summary>
    Completed,

    /// <summary>
    /// The most recent execution failed.
    /// </summary>
    Failed,

    /// <summary>
    /// The job was disabled through the scheduler configuration.
    /// </summary>
    Disabled
}
