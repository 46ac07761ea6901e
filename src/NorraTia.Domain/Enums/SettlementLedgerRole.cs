namespace NorraTia.Domain.Enums;

/// <summary>
/// Role of a party in the settlement ledger.
/// </summary>
public enum SettlementLedgerRole
{
    Bank = 0,
    Carrier = 1
}
