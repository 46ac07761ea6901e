namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Where a layout command came from.
/// </summary>
public enum CommandSourceType
{

}
