namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a crew assignment. CrewAssignment.Create sets Active; readers that ask
/// for an assigned crew name that same state Assigned.
/// </summary>
public enum CrewAssignmentStatus
{
    Active = 0,
    Released = 1,
    Expired = 2,
    Cancelled = 3,
    Assigned = Active
}
