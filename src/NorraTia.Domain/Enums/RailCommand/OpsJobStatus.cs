namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Status of a job in an operating session.
/// </summary>
public enum OpsJobStatus
{
    Assigned = 0,
    Active = 1,
    Completed = 2
}
