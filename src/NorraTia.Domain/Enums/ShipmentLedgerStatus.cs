namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a shipment ledger entry.
/// </summary>
public enum ShipmentLedgerStatus
{
    InTransit = 0
}
