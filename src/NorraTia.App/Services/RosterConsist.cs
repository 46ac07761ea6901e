using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>Row model for the consist roster list and detail panel.</summary>
/// <param name="ConsistAddress">The DCC consist address; null when none has been assigned yet.</param>
/// <param name="ConsistType">Free text describing what the consist is for.</param>
/// <param name="IsActive">Whether the consist is in play.</param>
/// <param name="LeadLocomotiveId">The consist's lead locomotive; null when none has been designated.</param>
/// <param name="Members">The member units of the consist.</param>
public sealed record RosterConsist(
    System.Guid Id,
    string Name,
    int? ConsistAddress,
    string ConsistType,
    bool IsActive,
    System.Guid? LeadLocomotiveId,
    IReadOnlyList<RosterConsistMember> Members)
{
    /// <summary>Number of member units.</summary>
    public int MemberCount => Members.Count;
}

/// <summary>
/// One unit's membership in a <see cref="RosterConsist"/>.
/// </summary>
/// <param name="RollingStockId">The member's roster row Id.</param>
/// <param name="DccAddress">The member's own DCC address.</param>
/// <param name="Position">The member's order along the train.</param>
/// <param name="FacingForward">Whether this unit faces forward when coupled.</param>
public sealed record RosterConsistMember(
    System.Guid RollingStockId,
    int DccAddress,
    int Position,
    bool FacingForward);
