/*
 * Defines a traffic region that can sit under a parent region, forming a tree through
 * ParentRegionId, ParentRegion and ChildRegions, and carries the commodity factors that apply to
 * it. The class has no factory or mutators, so outside code can read regions but cannot build or
 * change them.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimTrafficRegion
{
    public int Id { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string CountryCode { get; private set; } = string.Empty;

    // Self-referencing root/child (e.g. Euro Corridor -> France/Germany/Italy)
    public int? ParentRegionId { get; private set; }
    /// <summary>
    /// Both this and ParentRegionId describe the parent, and nothing here keeps them in agreement.
    /// </summary>
    public SimTrafficRegion? ParentRegion { get; private set; }
    public ICollection<SimTrafficRegion> ChildRegions { get; private set; } = new List<SimTrafficRegion>();

    // 'Corridor','National','Main','Branch','Secondary'
    public string RegionType { get; private set; } = string.Empty;

    public ICollection<SimCommodityRegionalFactor> RegionalFactors { get; private set; } = new List<SimCommodityRegionalFactor>();

    private SimTrafficRegion() { }
}
