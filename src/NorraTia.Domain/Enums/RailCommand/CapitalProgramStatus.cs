namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of an engineering capital program.
/// </summary>
public enum CapitalProgramStatus
{
    Proposed = 0,
    Approved = 1,
    Complete = 2,
    Cancelled = 3,
    InProgress = 4,
    OnHold = 5,
    Planned = 6,
    InExecution = InProgress,
    Archived = 8,
    Active = 9
}
