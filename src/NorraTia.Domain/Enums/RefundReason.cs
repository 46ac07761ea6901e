namespace NorraTia.Domain.Enums;

/// <summary>
/// Reason for a refund.
/// </summary>
public enum RefundReason
{

}
