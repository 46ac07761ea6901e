namespace NorraTia.Domain.Entities;

/// <summary>
/// Lifecycle status of a bad order. BadOrder sets Active and UnderRepair; readers that ask for a
/// detected or open bad order name Active so, and for one in repair or in progress UnderRepair.
/// </summary>
public enum BadOrderStatus
{
    Active = 0,
    Repaired = 1,
    Cancelled = 2,
    UnderRepair = 3,
    Detected = Active,
    Verified = 5,
    InRepair = UnderRepair,
    Open = Active,
    InProgress = UnderRepair
}
