namespace NorraTia.Application.Interfaces;

/// <summary>
/// Kind of hardware output driven by a panel.
/// </summary>
public enum HardwareOutputType
{
    /// <summary>
    /// Values are numbered explicitly, so reordering members here does not change the number behind
    /// an existing member.
    /// </summary>
    Led = 0,
    LedRgb = 1,
    SevenSegmentDisplay = 2,
    LcdText = 3,
    Relay = 4,
    Servo = 5,
    Custom = 6
}
