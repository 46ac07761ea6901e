namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a crew assignment.
/// </summary>
public enum CrewAssignmentStatus
{
    Active = 0,
    Released = 1,
    Expired = 2,
    Cancelled = 3,
    Assigned = 4
}
