namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a membership.
/// </summary>
public enum MembershipStatus
{
    Active = 0
}
