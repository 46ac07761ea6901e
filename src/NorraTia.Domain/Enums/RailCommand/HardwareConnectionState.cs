namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Connection state of a layout hardware link.
/// </summary>
public enum HardwareConnectionState
{
    Connected = 0
}
