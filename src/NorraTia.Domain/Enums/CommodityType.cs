namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Types of commodities/loads carried by freight cars.
    /// </summary>
    public enum CommodityType
    {
        // Bulk commodities
        Coal = 1,
        /// <summary>
        /// Values are grouped in ranges (bulk 1–5, liquid 10–13, general 20–36) with gaps, so a new
        /// commodity can join its group without renumbering. Empty stays at 99.
        /// </summary>
        Grain = 2,
        Ore = 3,
        Aggregates = 4,
        Potash = 5,
        
        // Liquid commodities
        Petroleum = 10,
        Chemicals = 11,
        LPG = 12,
        Ethanol = 13,
        
        // General freight
        Container = 20,
        Trailer = 21,
        Automotive = 30,
        Lumber = 31,
        Steel = 32,
        Paper = 33,
        
        // Mixed merchandise
        Merchandise = 34,
        Refrigerated = 35,
        Military = 36,
        CrudeOil = 37,
        Intermodal = 38,
        Containers = 39,
        Fertilizer = 40,
        Stone = 41,
        Timber = 42,
        
        // Empties
        Empty = 99
    }
}
