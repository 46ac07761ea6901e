namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a switch list.
/// </summary>
public enum SwitchListStatus
{
    Draft = 0,
    Completed = 1,
    Cancelled = 2,
    Ready = 3,
    InProgress = 4,
    Failed = 5
}
