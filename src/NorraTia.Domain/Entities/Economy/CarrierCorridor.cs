using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A capacity constraint on a rail operator's traffic between two EconomyNodes. Distinct from
/// an EconomyEdge: an edge says "a car can physically travel from FromNode to ToNode" and
/// exists once discovered; a corridor says "this specific operator, on this date range, can
/// carry at most N cars per day along this path" — the same edge can have zero, one, or many
/// distinct corridors depending on carriers, and corridors carry an explicit valid era window.
///
/// Era conventions mirror EconomyEdge.ValidFromEra/ValidToEra. Unlike edges, there is no
/// corridor-specific synthesized-data concept yet — corridors are always created from
/// authored/imported data in this phase — so the IsSynthesized/ProvenanceSource/Confidence
/// quartet is not repeated here, only the era window plus an optional authored instance.
/// </summary>
public class CarrierCorridor : BaseEntity, IModelerOverrideEntity
{
    public Guid CarrierId { get; private set; }
    public Guid OriginNodeId { get; private set; }
    public Guid DestinationNodeId { get; private set; }
    public string Mode { get; private set; } = string.Empty; // EconomyMode
    /// <summary>Max cars/day this operator commits to this specific path. 0 = no daily capacity.</summary>
    public int DailyCapacity { get; private set; }
    public string ValidFromEra { get; private set; } = string.Empty;
    public string? ValidToEra { get; private set; }
    public Guid? OrganizationId { get; private set; }

    public virtual Carrier Carrier { get; private set; } = null!;

    private CarrierCorridor() { }

    public static CarrierCorridor Create(Guid carrierId, Guid originNodeId, Guid destinationNodeId,
        EconomyMode mode, int dailyCapacity, string validFromEra, string? validToEra, Guid? organizationId = null)
    {
        // Origin and destination must differ, so a corridor always joins two distinct nodes; the
        // same pair may still carry many corridors for different carriers or eras.
        if (originNodeId == destinationNodeId) throw new ArgumentException("Corridor cannot self-loop", nameof(destinationNodeId));
        // Zero is allowed and means the operator commits no daily capacity on this path; only
        // negatives are rejected.
        if (dailyCapacity < 0) throw new ArgumentException("DailyCapacity must be non-negative", nameof(dailyCapacity));
        // Only the start of the era window is required; a null ValidToEra leaves the window
        // open-ended.
        if (string.IsNullOrWhiteSpace(validFromEra)) throw new ArgumentException("ValidFromEra required", nameof(validFromEra));
        // The mode is stored as its enum name, so renaming an EconomyMode member changes what is
        // written for new rows.
        return new CarrierCorridor
        {
            CarrierId = carrierId,
            OriginNodeId = originNodeId,
            DestinationNodeId = destinationNodeId,
            Mode = mode.ToString(),
            DailyCapacity = dailyCapacity,
            ValidFromEra = validFromEra,
            ValidToEra = validToEra,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }

    // ---- Tenant-authored write ----
    public static CarrierCorridor CreateTenant(Guid organizationId, Guid carrierId, Guid originNodeId,
        Guid destinationNodeId, EconomyMode mode, int dailyCapacity, string validFromEra, string? validToEra)
    {
        // A tenant corridor must name its owner; the plain Create accepts a null organization,
        // which is how non-tenant corridors are made.
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId required for a tenant corridor", nameof(organizationId));
        return Create(carrierId, originNodeId, destinationNodeId, mode, dailyCapacity, validFromEra, validToEra, organizationId);
    }
}
