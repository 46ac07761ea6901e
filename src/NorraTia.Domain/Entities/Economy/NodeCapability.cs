namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// A commodity a node can handle + throughput envelope (REFACTORING_SPEC
/// §6.6). One row per (node, commodity, load type) — CommodityCode is a free
/// string (no VortexMaterialType-like commodity enum exists yet; a deliberate
/// parallel to the rolling-stock catalog's independent load vocabularies).
/// </summary>
public class NodeCapability : BaseEntity, IModelerOverrideEntity
{
    public Guid? OrganizationId { get; private set; }
    public Guid NodeId { get; private set; }
    public string CommodityCode { get; private set; } = string.Empty;
    public string LoadType { get; private set; } = string.Empty;     // LoadType
    public decimal MaxThroughputPerDay { get; private set; }
    public string ThroughputUnit { get; private set; } = string.Empty;

    /// <summary>Navigation property for EF Core Include (BaseEntity's own comment pattern).</summary>
    public virtual EconomyNode? Node { get; private set; }

    private NodeCapability() { } // EF Core

    public static NodeCapability Create(Guid nodeId, string commodityCode, LoadType loadType,
        decimal maxThroughputPerDay, string throughputUnit, Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(commodityCode)) throw new ArgumentException("CommodityCode required", nameof(commodityCode));
        // Must be strictly positive: a zero-throughput row would claim the node handles a
        // commodity it cannot move at all.
        if (maxThroughputPerDay <= 0) throw new ArgumentException("MaxThroughputPerDay must be positive", nameof(maxThroughputPerDay));
        if (string.IsNullOrWhiteSpace(throughputUnit)) throw new ArgumentException("ThroughputUnit required", nameof(throughputUnit));

        // Spec §6.8 allows OrganizationId = NULL (canonical) or non-empty (org private). Reject the
        // illegal-but-representable Guid.Empty so it never silently becomes an invisible org scope.
        if (organizationId is Guid orgIdGuard && orgIdGuard == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        // Only each row's fields are checked here; one row per (node, commodity, load type) is not
        // enforced in Create.
        return new NodeCapability
        {
            OrganizationId = organizationId,
            NodeId = nodeId,
            CommodityCode = commodityCode,
            LoadType = loadType.ToString(),
            MaxThroughputPerDay = maxThroughputPerDay,
            ThroughputUnit = throughputUnit,
            CreatedAt = DateTime.UtcNow
        };
    }
}
