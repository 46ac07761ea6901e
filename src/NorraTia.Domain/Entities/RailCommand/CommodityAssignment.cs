/*
 * Links one graph node in a layout to a commodity it produces or accepts, with a direction and a
 * positive capacity. Create sets only the required fields. Priority, schedule window, era
 * availability and the production model are applied afterwards through setters, and each setter
 * stamps UpdatedAt.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Outbound is supply, Inbound is demand.
/// </summary>
public enum CommodityDirection
{
    /// <summary>
    /// The values start at 1, so the enum's default value of 0 matches no member. Both covers a
    /// node that supplies and demands the same commodity.
    /// </summary>
    Outbound = 1,
    Inbound = 2,
    Both = 3,
}

/// <summary>
/// Per-source/destination commodity supply definition. One row per commodity
/// a node produces or accepts.
///
/// Multiple rows at the same node = multiple commodity types the facility handles.
/// </summary>
public class CommodityAssignment : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid GraphNodeId { get; private set; }
    public int CommodityTypeId { get; private set; }
    public CommodityDirection Direction { get; private set; }
    /// <summary>
    /// Kept greater than zero by both Create and UpdateCapacity.
    /// </summary>
    public int Capacity { get; private set; }
    /// <summary>
    /// This is 0 until SetPriority is called, and any int is accepted.
    /// </summary>
    public int Priority { get; private set; }
    public TimeSpan? ScheduleWindowStart { get; private set; }
    public TimeSpan? ScheduleWindowEnd { get; private set; }
    public string? EraAvailability { get; private set; }

    /// <summary>
    /// Production model: "Even", "Random" or "Unlimited". Null when not set.
    /// </summary>
    public string? ProductionPattern { get; private set; }

    /// <summary>
    /// Demand per cycle. Null means unlimited.
    /// </summary>
    public int? DemandPerCycle { get; private set; }

    /// <summary>
    /// Optional quantity formula.
    /// </summary>
    public string? QuantityFormula { get; private set; }
    public bool IsActive { get; private set; } = true;
    public Guid? DestinationId { get; private set; }
    public virtual LayoutGraphNode? Destination { get; private set; }

    /// <summary>
    /// All checks run before any assignment, so a rejected call leaves the production model
    /// unchanged.
    /// </summary>
    public void SetProductionModel(string? productionPattern, int? demandPerCycle, string? quantityFormula)
    {
        // The match is exact and case-sensitive: "even" is rejected, while null is accepted and
        // clears the pattern.
        if (productionPattern is not null and not "Even" and not "Random" and not "Unlimited")
            throw new ArgumentException("ProductionPattern must be 'Even', 'Random', or 'Unlimited'.", nameof(productionPattern));
        // Zero is allowed, and null stands for unlimited demand.
        if (demandPerCycle.HasValue && demandPerCycle.Value < 0)
            throw new ArgumentException("DemandPerCycle must be non-negative.", nameof(demandPerCycle));
        ProductionPattern = productionPattern;
        DemandPerCycle = demandPerCycle;
        QuantityFormula = quantityFormula;
        UpdatedAt = DateTime.UtcNow;
    }

    private CommodityAssignment() { }

    public static CommodityAssignment Create(
        Guid layoutId,
        Guid organizationId,
        Guid graphNodeId,
        int commodityTypeId,
        CommodityDirection direction,
        int capacity)
    {
        // A capacity of 0 or less throws. For example, passing 0 fails, while passing 1 creates
        // the row.
        if (capacity <= 0)
            throw new ArgumentException("Capacity must be positive", nameof(capacity));

        return new CommodityAssignment
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            GraphNodeId = graphNodeId,
            CommodityTypeId = commodityTypeId,
            Direction = direction,
            Capacity = capacity,
            CreatedAt = DateTime.UtcNow,
        };
    }

    public void SetPriority(int priority)
    {
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both values are stored as given, and either may be null.
    /// </summary>
    public void SetScheduleWindow(TimeSpan? start, TimeSpan? end)
    {
        ScheduleWindowStart = start;
        ScheduleWindowEnd = end;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEraAvailability(string? eraAvailability)
    {
        EraAvailability = eraAvailability;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// This uses the same positivity rule as Create, so Capacity cannot reach zero through an
    /// update.
    /// </summary>
    public void UpdateCapacity(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentException("Capacity must be positive", nameof(capacity));
        Capacity = capacity;
        UpdatedAt = DateTime.UtcNow;
    }
}
