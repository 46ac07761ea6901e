using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// Declares a carrier's interchange relationship with a counterparty carrier at a specific
/// EconomyNode (a basing yard or crossing).
///
/// A relationship is per ORGANIZATION: every interchange is between two of the same org's own
/// carriers, so this is a plain tenant-owned table.
///
/// ProtocolPreference and PerDiemPolicy are persisted as their enums' string names (never
/// ordinals — a reordered enum must not silently change a stored preference). The default
/// per-diem policy is <see cref="PerDiemPolicy.AarStandard"/>.
/// </summary>
public class CarrierInterchange : BaseEntity, ITenantEntity
{
    /// <summary>One end of the relationship — this org's own carrier.</summary>
    public Guid CarrierId { get; private set; }

    /// <summary>The counterparty end of the relationship.</summary>
    public Guid CounterpartyCarrierId { get; private set; }

    /// <summary>The interchange node (a basing yard or crossing) this relationship applies at.</summary>
    public Guid InterchangeNodeId { get; private set; }

    /// <summary>
    /// Unlike the other properties this setter is public, so the owning organization can be
    /// reassigned after creation.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string ProtocolPreference { get; private set; } = InterchangeProtocol.CustomJson.ToString();
    public string PerDiemPolicy { get; private set; } = Entities.PerDiemPolicy.AarStandard.ToString();
    public bool IsActive { get; private set; } = true;

    private CarrierInterchange() { }

    public static CarrierInterchange Create(Guid organizationId, Guid carrierId, Guid counterpartyCarrierId,
        Guid interchangeNodeId,
        InterchangeProtocol protocolPreference = InterchangeProtocol.CustomJson,
        PerDiemPolicy perDiemPolicy = Entities.PerDiemPolicy.AarStandard)
    {
        // Every id is checked against Guid.Empty before construction, so a default-initialised id
        // can never reach storage.
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId required", nameof(organizationId));
        if (carrierId == Guid.Empty) throw new ArgumentException("CarrierId required", nameof(carrierId));
        if (counterpartyCarrierId == Guid.Empty)
            throw new ArgumentException("CounterpartyCarrierId required", nameof(counterpartyCarrierId));
        // The two ends must be different carriers; nothing here checks that both belong to the
        // same organization.
        if (carrierId == counterpartyCarrierId)
            throw new ArgumentException("A carrier cannot interchange with itself", nameof(counterpartyCarrierId));
        if (interchangeNodeId == Guid.Empty) throw new ArgumentException("InterchangeNodeId required", nameof(interchangeNodeId));

        return new CarrierInterchange
        {
            OrganizationId = organizationId,
            CarrierId = carrierId,
            CounterpartyCarrierId = counterpartyCarrierId,
            InterchangeNodeId = interchangeNodeId,
            ProtocolPreference = protocolPreference.ToString(),
            PerDiemPolicy = perDiemPolicy.ToString(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>Deactivates (without deleting) this relationship.</summary>
    public void Deactivate()
    {
        // Deactivation keeps the row so the relationship can be brought back with Reactivate
        // instead of recreated.
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Calling this on an already active relationship is allowed and only refreshes UpdatedAt.
    /// </summary>
    public void Reactivate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
