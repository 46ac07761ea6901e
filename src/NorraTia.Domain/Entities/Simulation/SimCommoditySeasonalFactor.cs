/*
 * Holds one commodity's seasonal multiplier for a month within an era code. This class does not
 * check the range of Month.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimCommoditySeasonalFactor
{
    public int Id { get; private set; }
    public int CommodityTypeId { get; private set; }
    public int Month { get; private set; }
    public string EraCode { get; private set; } = string.Empty;
    public decimal SeasonalFactor { get; private set; }
    public SimCommodityType CommodityType { get; private set; }

    private SimCommoditySeasonalFactor() { }
}
