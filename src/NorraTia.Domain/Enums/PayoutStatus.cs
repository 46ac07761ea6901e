namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a seller payout.
/// </summary>
public enum PayoutStatus
{
    Pending = 0,
    Scheduled = 1,
    Processing = 2,
    Paid = 3,
    Failed = 4
}
