namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// Aspect of a simulated signal.
/// </summary>
public enum SignalAspect
{
    Unknown = 0,
    Red = 1,
    Green = 2,
    Yellow = 3,
    FlashingYellow = 4,
    FlashingGreen = 5
}
