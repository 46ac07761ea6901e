namespace NorraTia.Domain.Enums;

/// <summary>
/// Unit a settlement tariff rate is charged per.
/// </summary>
public enum SettlementRateUnit
{

}
