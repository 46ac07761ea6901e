namespace NorraTia.Domain.Enums;

/// <summary>
/// How a settlement tariff is applied.
/// </summary>
public enum SettlementTariffMode
{

}
