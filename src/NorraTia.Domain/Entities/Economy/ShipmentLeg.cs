/*
 * Models one priced segment of a shipment between two nodes, carrying its own schedule, distance,
 * rate and status. Create validates the order, the schedule and the distance, stores the mode and
 * status as enum names in strings, and starts the leg at Planned. MarkActive and MarkCompleted
 * enforce the path Planned, then Active, then Completed. The delay, damage and cancel steps
 * overwrite Status from any state.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// One leg of a ShipmentLedger journey. Each leg is priced independently.
/// </summary>
public class ShipmentLeg : BaseEntity, IModelerOverrideEntity
{
    public Guid ShipmentLedgerId { get; private set; }
    public int LegOrder { get; private set; }
    public Guid FromNodeId { get; private set; }
    public Guid ToNodeId { get; private set; }
    public string Mode { get; private set; } = string.Empty;
    public Guid? CarrierId { get; private set; }
    public DateTime ScheduledStartSimDate { get; private set; }
    public DateTime? ActualStartSimDate { get; private set; }
    public DateTime ScheduledEndSimDate { get; private set; }
    public DateTime? ActualEndSimDate { get; private set; }
    public decimal DistanceKm { get; private set; }
    public string Status { get; private set; } = string.Empty;

    // Per-leg pricing
    public decimal? PostedRate { get; private set; }
    public long? PostedRevenueMicroCents { get; private set; }

    // ─── Modeler customization ───
    public Guid? OrganizationId { get; private set; }

    private ShipmentLeg() { }

    public static ShipmentLeg Create(
        Guid shipmentLedgerId,
        int legOrder,
        Guid fromNodeId,
        Guid toNodeId,
        EconomyMode mode,
        Guid? carrierId,
        DateTime scheduledStart,
        DateTime scheduledEnd,
        decimal distanceKm,
        decimal? postedRate,
        long? postedRevenueMicroCents)
    {
        // LegOrder starts at 1, and zero or a negative value is rejected. An end equal to the
        // start passes, since only an earlier end throws, and a distance of 0 is allowed.
        if (legOrder <= 0)
            throw new ArgumentException("LegOrder must be positive", nameof(legOrder));
        if (scheduledEnd < scheduledStart)
            throw new ArgumentException("ScheduledEnd cannot precede ScheduledStart", nameof(scheduledEnd));
        if (distanceKm < 0)
            throw new ArgumentException("DistanceKm must be non-negative", nameof(distanceKm));

        return new ShipmentLeg
        {
            ShipmentLedgerId = shipmentLedgerId,
            LegOrder = legOrder,
            FromNodeId = fromNodeId,
            ToNodeId = toNodeId,
            Mode = mode.ToString(),
            CarrierId = carrierId,
            ScheduledStartSimDate = scheduledStart,
            ScheduledEndSimDate = scheduledEnd,
            DistanceKm = distanceKm,
            PostedRate = postedRate,
            PostedRevenueMicroCents = postedRevenueMicroCents,
            Status = ShipmentLegStatus.Planned.ToString(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public void MarkActive(DateTime actualStart)
    {
        // Status is compared as a string, so it must hold exactly the enum name that Create and
        // the Mark methods write.
        if (Status != ShipmentLegStatus.Planned.ToString())
            throw new InvalidOperationException($"Cannot mark active from status {Status}");
        ActualStartSimDate = actualStart;
        Status = ShipmentLegStatus.Active.ToString();
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkCompleted(DateTime actualEnd)
    {
        // Only an Active leg can complete, so a leg moved to Delayed, Damaged or Cancelled throws
        // here.
        if (Status != ShipmentLegStatus.Active.ToString())
            throw new InvalidOperationException($"Cannot mark completed from status {Status}");
        ActualEndSimDate = actualEnd;
        Status = ShipmentLegStatus.Completed.ToString();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Delayed, Damaged and Cancelled are set with no status check and leave the actual start and
    /// end dates as they were.
    /// </summary>
    public void MarkDelayed()
    {
        Status = ShipmentLegStatus.Delayed.ToString();
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkDamaged()
    {
        Status = ShipmentLegStatus.Damaged.ToString();
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkCancelled()
    {
        Status = ShipmentLegStatus.Cancelled.ToString();
        UpdatedAt = DateTime.UtcNow;
    }
}
