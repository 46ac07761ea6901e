namespace NorraTia.Domain.Enums;

/// <summary>
/// Equipment type of a rolling stock item.
/// </summary>
public enum RollingStockEquipmentType
{

}
