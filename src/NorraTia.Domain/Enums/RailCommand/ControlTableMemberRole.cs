namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Role of a node or route in an interlocking control table.
/// </summary>
public enum ControlTableMemberRole
{

}
