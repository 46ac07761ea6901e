namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a work window.
/// </summary>
public enum WorkWindowStatus
{
    Requested = 0,
    Approved = 1,
    Denied = 2,
    Active = 3,
    Complete = 4,
    Cancelled = 5,
    Authorized = Approved,
    InProgress = Active
}
