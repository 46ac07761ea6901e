namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a purchase.
/// </summary>
public enum PurchaseStatus
{
    Pending = 0,
    Completed = 1,
    Failed = 2,
    Refunded = 3,
    Paid = Completed,
    PaymentPending = Pending
}
