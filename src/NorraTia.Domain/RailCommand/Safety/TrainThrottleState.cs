using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

/// <summary>
/// Immutable snapshot of the train's current throttle control and telemetry at the start
/// of an arbitration cycle.
/// </summary>
public readonly record struct TrainThrottleState(
    EThrottleAuthority ControllingOrigin,
    int CurrentThrottle,
    int CurrentSpeed,
    decimal GradePercent,
    SpeedTrend SpeedTrend)
{
    /// <summary>True when the controlling origin is an automated system rather than an operator.</summary>
    public bool IsAutomationControlled =>
        ControllingOrigin is EThrottleAuthority.Automation
            or EThrottleAuthority.TrackProtection
            or EThrottleAuthority.CrewShield
            or EThrottleAuthority.HumanFactor;

    /// <summary>True when the train is climbing but failing to gain speed — the 临界爬坡陷阱.</summary>
    public bool IsUpgradeStalling => GradePercent > 0 && SpeedTrend == SpeedTrend.Falling;
}
