namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// State of learning a hardware address from the layout.
/// </summary>
public enum HardwareLearnState
{
    Idle = 0,
    Learned = 1,
    Failed = 2,
    ConnectFailed = 3
}
