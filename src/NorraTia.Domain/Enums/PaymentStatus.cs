namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a payment.
/// </summary>
public enum PaymentStatus
{
    Pending = 0,
    Completed = 1,
    Failed = 2,
    Refunded = 3,
    PartiallyPaid = 4
}
