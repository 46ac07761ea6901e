namespace NorraTia.Domain.Entities;

/// <summary>
/// Status of a registered desktop service.
/// </summary>
public enum DesktopServiceStatus
{
    Offline = 0,
    Online = 1,
    Connecting = 2,
    JmriDisconnected = 3,
    Error = 4,
    Disabled = 5
}
