namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Cause of a slow order.
/// </summary>
public enum SlowOrderCause
{

}
