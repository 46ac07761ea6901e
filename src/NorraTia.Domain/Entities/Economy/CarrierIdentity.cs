using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// Sim-calendar-driven carrier identity: which <see cref="Carrier"/> is active for a given
/// layout at a given sim date. A carrier operating in multiple layouts has one
/// CarrierIdentity row per layout; the legal/financial aggregate <see cref="Carrier"/>
/// stays layout-agnostic. Carrier identity is time-aware, not just event-driven.
/// </summary>
public class CarrierIdentity : BaseEntity, IModelerOverrideEntity
{
    public Guid LayoutId { get; private set; }
    public Guid CarrierId { get; private set; }
    public DateTime EffectiveFromSimDate { get; private set; }
    public DateTime? EffectiveToSimDate { get; private set; }
    public Guid? OrganizationId { get; private set; }

    public virtual Carrier Carrier { get; private set; } = null!;

    private CarrierIdentity() { }

    public static CarrierIdentity Create(Guid organizationId, Guid layoutId, Guid carrierId,
        DateTime effectiveFromSimDate, DateTime? effectiveToSimDate)
    {
        // A null end date means the identity stays in effect with no end; an equal start and end
        // is accepted as a zero-length span.
        if (effectiveToSimDate != null && effectiveToSimDate < effectiveFromSimDate)
            throw new ArgumentException("EffectiveTo cannot precede EffectiveFrom", nameof(effectiveToSimDate));

        // OrganizationId is always set here, unlike entities whose factory leaves it optional.
        return new CarrierIdentity
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            CarrierId = carrierId,
            EffectiveFromSimDate = effectiveFromSimDate,
            EffectiveToSimDate = effectiveToSimDate,
            CreatedAt = DateTime.UtcNow
        };
    }
}
