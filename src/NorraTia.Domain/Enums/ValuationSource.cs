namespace NorraTia.Domain.Enums;

/// <summary>
/// Source of a collection item valuation.
/// </summary>
public enum ValuationSource
{
    Market = 0,
    AI = 1,
    Manual = 2
}
