namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a train order.
/// </summary>
public enum TrainOrderStatus
{
    Issued = 0,
    Delivered = 1,
    Acknowledged = 2,
    Completed = 3,
    Annulled = 4
}
