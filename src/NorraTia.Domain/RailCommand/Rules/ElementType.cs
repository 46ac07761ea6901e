namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// Type of layout or railroad element a rule refers to.
/// </summary>
public enum ElementType
{
    Block = 0,
    Train = 1,
    Signal = 2,
    Turnout = 3,
    Session = 4,
    Route = 5,
    Sensor = 6,
    Accumulator = 7,
    FinancialLedger = 8,
    RailroadCorporation = 9,
    RollingStock = 10,
    Track = 11,
    AEIDetector = 12,
    Financial = 13,
    OrgMorale = 14,
    RollingStockCondition = 15,
    Unit = 16,
    Equipment = 17
}
