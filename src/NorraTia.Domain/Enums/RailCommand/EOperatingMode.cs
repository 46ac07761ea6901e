namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Operating mode of a train; EMERGENCY is the fallback for an unknown name.
/// </summary>
public enum EOperatingMode
{
    Unknown = 0,
    Normal = 1,
    EMERGENCY = 2
}
