namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Code scheme a commodity code belongs to.
/// </summary>
public enum CommodityCodeScheme
{
    CarType = 0
}
