namespace NorraTia.Application.DataPipeline.Interfaces;

/// <summary>
/// Category of data routed through the Data Pipeline.
/// </summary>
public enum DataCategory
{
    /// <summary>
    /// ProductCatalog is 0 and so is the default; General is the catch-all.
    /// </summary>
    ProductCatalog,
    Weather,
    Operations,
    Prototype,
    MarketData,
    UserInventory,
    Audit,
    RawData,
    General
}
