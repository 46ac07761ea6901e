namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Track power state of a block.
/// </summary>
public enum BlockPowerState
{

}
