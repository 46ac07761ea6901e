namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Traffic direction set on a block.
/// </summary>
public enum BlockDirection
{

}
