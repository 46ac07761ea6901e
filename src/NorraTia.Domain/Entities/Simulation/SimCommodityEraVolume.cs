/*
 * Holds one commodity type's traffic figures for a single year, read-only: tons, carloads, share
 * of the total and revenue index. The constructor and all setters are private.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimCommodityEraVolume
{
    public int Id { get; private set; }
    public int CommodityTypeId { get; private set; }
    public int Year { get; private set; }
    public long TonsOriginated { get; private set; }
    public int Carloads { get; private set; }
    public decimal PercentOfTotal { get; private set; }
    public decimal RevenueIndex { get; private set; }
    public string Notes { get; private set; }
    public SimCommodityType CommodityType { get; private set; }

    private SimCommodityEraVolume() { }
}
