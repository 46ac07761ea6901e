/*
 * Holds read-only production and consumption percentages for one commodity in one traffic region
 * and era code. It links to both the commodity type and the region.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimCommodityRegionalFactor
{
    public int Id { get; private set; }
    public int CommodityTypeId { get; private set; }
    public int RegionId { get; private set; }
    public string EraCode { get; private set; } = string.Empty;
    public decimal ProductionPct { get; private set; }
    public decimal ConsumptionPct { get; private set; }
    public SimCommodityType CommodityType { get; private set; }
    public SimTrafficRegion Region { get; private set; }

    private SimCommodityRegionalFactor() { }
}
