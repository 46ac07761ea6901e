namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Availability of a crew member.
/// </summary>
public enum CrewStatus
{
    Available = 0,
    OnDuty = 1,
    OffDuty = 2,
    Rest = 3,
    Unavailable = 4
}
