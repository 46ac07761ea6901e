namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a referral.
/// </summary>
public enum ReferralStatus
{
    Pending = 0,
    Churned = 1,
    Reactivated = 2,
    Active = 3,
    Converted = 4
}
