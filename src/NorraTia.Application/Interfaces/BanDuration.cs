namespace NorraTia.Application.Interfaces;

/// <summary>
/// Length of a ban.
/// </summary>
public enum BanDuration
{
    /// <summary>
    /// None is 0, so default means no ban; Permanent has no end time.
    /// </summary>
    None,
    OneHour,
    TwentyFourHours,
    ThreeDays,
    SevenDays,
    ThirtyDays,
    Permanent
}
