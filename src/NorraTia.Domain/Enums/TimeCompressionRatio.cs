namespace NorraTia.Domain.Enums;

/// <summary>
/// Fast-clock time compression of a session: the value is the ratio, simulated to real time
/// (FastClockService multiplies elapsed time by it and logs it as "{ratio}:1").
/// </summary>
public enum TimeCompressionRatio
{
    RealTime = 1,
    FourToOne = 4,
    SixToOne = 6,
    TwelveToOne = 12
}
