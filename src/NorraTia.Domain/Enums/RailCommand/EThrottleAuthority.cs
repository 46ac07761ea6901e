namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Origin of a throttle request; on equal throttles the lower value is credited.
/// </summary>
public enum EThrottleAuthority
{
    Operator = 0,
    Automation = 1,
    TrackProtection = 2,
    CrewShield = 3,
    HumanFactor = 4,
    Safety = 5
}
