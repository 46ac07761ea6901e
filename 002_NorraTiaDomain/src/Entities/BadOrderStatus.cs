namespace NorraTia.Domain.Entities;

/// <summary>
/// Lifecycle status of a bad order.
/// </summary>
public enum BadOrderStatus
{
    Active = 0,
    Repaired = 1,
    Cancelled = 2,
    UnderRepair = 3,
    Detected = 4,
    Verified = 5,
    InRepair = 6,
    Open = 7,
    InProgress = 8
}
