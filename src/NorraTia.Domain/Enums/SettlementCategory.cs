namespace NorraTia.Domain.Enums;

/// <summary>
/// Category of an interline settlement charge.
/// </summary>
public enum SettlementCategory
{
    Remote = 0,
    Mileage = 1,
    PerDiem = 2,
    InterchangeFee = 3,
    Accrual = 4
}
