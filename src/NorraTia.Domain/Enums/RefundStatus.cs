namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a refund request.
/// </summary>
public enum RefundStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Processed = 3,
    Failed = 4,
    Reviewed = 5
}
