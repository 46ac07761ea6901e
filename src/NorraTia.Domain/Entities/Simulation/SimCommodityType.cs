/*
 * Describes a commodity type: its category, default and alternate car types, weight per car, and
 * perishable, hazmat and bulk flags. It links to the commodity's yearly volumes and its seasonal
 * and regional factors. All members are read-only here, and each collection starts empty instead
 * of null.
 */
using System.Collections.Generic;

namespace NorraTia.Domain.Entities.Simulation;

public class SimCommodityType
{
    public int Id { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string Category { get; private set; } = string.Empty;
    public string DefaultCarType { get; private set; } = string.Empty;
    /// <summary>
    /// Alternate car types are one optional string, and this class does not split or parse it.
    /// </summary>
    public string? AlternateCarTypes { get; private set; }
    /// <summary>
    /// Tons is the default unit whenever no other value is set.
    /// </summary>
    public string UnitOfMeasure { get; private set; } = "tons";
    public decimal WeightPerCarTons { get; private set; }
    public bool IsPerishable { get; private set; }
    public bool IsHazmat { get; private set; }
    public bool IsBulk { get; private set; }
    public string? AarCommodityGroup { get; private set; }
    public ICollection<SimCommodityEraVolume> EraVolumes { get; private set; } = new List<SimCommodityEraVolume>();
    public ICollection<SimCommoditySeasonalFactor> SeasonalFactors { get; private set; } = new List<SimCommoditySeasonalFactor>();
    public ICollection<SimCommodityRegionalFactor> RegionalFactors { get; private set; } = new List<SimCommodityRegionalFactor>();

    private SimCommodityType() { }
}
