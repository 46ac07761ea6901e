namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of operating session.
/// </summary>
public enum OperatingSessionType
{
    System = 0
}
