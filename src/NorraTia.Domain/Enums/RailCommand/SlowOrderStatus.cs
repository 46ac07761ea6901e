namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a slow order.
/// </summary>
public enum SlowOrderStatus
{
    Active = 0,
    Lifted = 1,
    Superseded = 2
}
