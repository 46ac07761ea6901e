namespace NorraTia.Domain.Enums;

/// <summary>
/// Role of a member in a group or forum.
/// </summary>
public enum MembershipRole
{
    Moderator = 0
}
