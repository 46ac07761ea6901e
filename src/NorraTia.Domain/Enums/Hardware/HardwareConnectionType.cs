namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// How a hardware service process is reached.
/// </summary>
public enum HardwareConnectionType
{
    JmriServer = 0,
    Usb = 1,
    RemoteLayout = 2
}
