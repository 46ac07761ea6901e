namespace NorraTia.Domain.Enums.Maintenance;

/// <summary>
/// Status of a volunteer assignment.
/// </summary>
public enum VolunteerAssignmentStatus
{
    Assigned = 0,
    Accepted = 1,
    Declined = 2,
    Completed = 3,
    InProgress = Accepted
}
