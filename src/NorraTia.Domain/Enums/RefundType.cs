namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of a refund.
/// </summary>
public enum RefundType
{

}
