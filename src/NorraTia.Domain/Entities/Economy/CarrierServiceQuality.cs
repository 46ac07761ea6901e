using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// Rolling service-performance snapshot for a carrier on a given corridor over a window ending
/// at <see cref="WindowEndSimDate"/>. This is an append-only history of periodic computations,
/// not mutable current state — never updated in place, only superseded by a later row with a
/// later window. This entity itself only stores the computed result.
/// </summary>
public class CarrierServiceQuality : BaseEntity, IModelerOverrideEntity
{
    public Guid CarrierId { get; private set; }
    public Guid CorridorId { get; private set; }
    public decimal OnTimePercent { get; private set; } // 0-100
    public decimal DamageRate { get; private set; } // 0-1
    public decimal CapacityUtilization { get; private set; } // 0-100
    public decimal CustomerSatisfactionScore { get; private set; } // 0-100
    /// <summary>
    /// Later snapshots for the same carrier and corridor are distinguished by a later window end,
    /// not by updating this row.
    /// </summary>
    public DateTime WindowEndSimDate { get; private set; }
    public Guid? OrganizationId { get; private set; }

    public virtual Carrier Carrier { get; private set; } = null!;
    public virtual CarrierCorridor Corridor { get; private set; } = null!;

    private CarrierServiceQuality() { }

    public static CarrierServiceQuality Create(Guid carrierId, Guid corridorId, decimal onTimePercent,
        decimal damageRate, decimal capacityUtilization, decimal customerSatisfactionScore, DateTime windowEndSimDate)
    {
        // Each bound is inclusive, so 0 and 100 are valid; for example an OnTimePercent of 100.0
        // passes and 100.01 throws.
        if (onTimePercent < 0 || onTimePercent > 100) throw new ArgumentException("OnTimePercent must be 0-100", nameof(onTimePercent));
        // DamageRate is a fraction rather than a percentage, so 0.05 means five percent and 5
        // would be rejected.
        if (damageRate < 0 || damageRate > 1) throw new ArgumentException("DamageRate must be 0-1", nameof(damageRate));
        if (capacityUtilization < 0 || capacityUtilization > 100) throw new ArgumentException("CapacityUtilization must be 0-100", nameof(capacityUtilization));
        if (customerSatisfactionScore < 0 || customerSatisfactionScore > 100) throw new ArgumentException("CSat must be 0-100", nameof(customerSatisfactionScore));

        // OrganizationId is never set by this factory, so snapshots created here have no owning
        // organization.
        return new CarrierServiceQuality
        {
            CarrierId = carrierId,
            CorridorId = corridorId,
            OnTimePercent = onTimePercent,
            DamageRate = damageRate,
            CapacityUtilization = capacityUtilization,
            CustomerSatisfactionScore = customerSatisfactionScore,
            WindowEndSimDate = windowEndSimDate,
            CreatedAt = DateTime.UtcNow
        };
    }
}
