namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Aspect shown by a CTC or layout signal; Stop is 0, so an unset aspect reads as Stop.
/// </summary>
public enum SignalAspect
{
    Stop = 0,
    RestrictingSpeed = 1,
    Clear = 2,
    Advance_Approach = 3,
    Approach = 4,
    Approach_Limited = 5,
    Limited = 6,
    Advance = 7,
    Proceed = 8,
    ProceedAboveSpeed = 9,
    Caution = 10,
    PreliminaryCaution = 11,
    SlowDown = 12,
    ShortApproach = 13,
    Warning = 14,
    RestrictingAdvisory = 15,
    Medium = 16,
    Advisory = 17,
    ClearGreen = 18,
    ApproachMedium = 19,
    Restricted = 20,
    ApproachSlow = 21
}
