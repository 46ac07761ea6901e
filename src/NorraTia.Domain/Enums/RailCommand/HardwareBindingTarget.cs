namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of layout element a hardware address is bound to.
/// </summary>
public enum HardwareBindingTarget
{
    Turnout = 0,
    Signal = 1,
    Detection = 2,
    NODE = 3,
    SensorBlockBoundary = 4,
    SensorElectricLockKeyLeft = 5,
    SensorOs = 6,
    TurnoutHand = 7,
    TurnoutSwitch = 8
}
