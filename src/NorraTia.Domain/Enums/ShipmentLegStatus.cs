namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a shipment leg.
/// </summary>
public enum ShipmentLegStatus
{
    Planned = 0,
    Active = 1,
    Completed = 2,
    Delayed = 3,
    Damaged = 4,
    Cancelled = 5
}
