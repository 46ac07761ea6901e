namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// Kind of device a route requires.
/// </summary>
public enum RequiredDeviceKind
{
    Turnout = 0,
    Crossing = 1
}
