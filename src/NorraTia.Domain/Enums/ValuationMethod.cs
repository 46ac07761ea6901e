namespace NorraTia.Domain.Enums;

/// <summary>
/// Method used to value a collection item.
/// </summary>
public enum ValuationMethod
{
    Market = 0,
    Algorithmic = 1,
    AIValuation = 2
}
