namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Why the throttle arbiter chose the winning request.
/// </summary>
public enum ThrottleArbitrationReason
{
    SafetyAbsolute = 0,
    MostRestrictiveWins = 1,
    NormalControl = 2,
    UpgradeStallOverride = 3,
    AuthorityMaintained = 4
}
