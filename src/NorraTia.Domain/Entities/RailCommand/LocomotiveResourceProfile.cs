/*
 * Holds the fuel or water model for one rolling-stock item: a capacity, a burn rate per 100 miles,
 * and an optional graph node where the resource is reset. Create and SetRates apply the same
 * non-negative checks, so neither method stores a negative capacity or burn rate.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Per-train fuel or water capacity and burn model (§19.1.3).
/// </summary>
public class LocomotiveResourceProfile : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; private set; }
    public LocomotiveResourceType ResourceType { get; private set; }
    public decimal Capacity { get; private set; }
    /// <summary>Burn rate per 100 miles (non-negative).</summary>
    public decimal BurnPer100Miles { get; private set; }
    public Guid? ResetFacilityNodeId { get; private set; }

    private LocomotiveResourceProfile() { }

    public static LocomotiveResourceProfile Create(
        Guid organizationId,
        Guid rollingStockId,
        LocomotiveResourceType resourceType,
        decimal capacity,
        decimal burnPer100Miles)
    {
        // The checks run in order with the IDs first, so the first failing argument names the
        // exception. Zero capacity and zero burn pass, because only values below 0 are rejected.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("RollingStockId is required.", nameof(rollingStockId));
        if (capacity < 0m)
            throw new ArgumentException("Capacity must be non-negative.", nameof(capacity));
        if (burnPer100Miles < 0m)
            throw new ArgumentException("BurnPer100Miles must be non-negative.", nameof(burnPer100Miles));

        return new LocomotiveResourceProfile
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            ResourceType = resourceType,
            Capacity = capacity,
            BurnPer100Miles = burnPer100Miles,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetRates(decimal capacity, decimal burnPer100Miles)
    {
        // Both values are validated before either is assigned, so a bad burn rate also leaves the
        // old capacity in place.
        if (capacity < 0m)
            throw new ArgumentException("Capacity must be non-negative.", nameof(capacity));
        if (burnPer100Miles < 0m)
            throw new ArgumentException("BurnPer100Miles must be non-negative.", nameof(burnPer100Miles));

        Capacity = capacity;
        BurnPer100Miles = burnPer100Miles;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null clears the facility; the ID is not compared with Guid.Empty or with any node here.
    /// </summary>
    public void SetResetFacilityNode(Guid? resetFacilityNodeId)
    {
        ResetFacilityNodeId = resetFacilityNodeId;
        UpdatedAt = DateTime.UtcNow;
    }
}
