/*
 * Holds optional inertial tuning for one rolling-stock item: acceleration and deceleration
 * inertia, brake compensation, a momentum factor, and a choice between loaded and empty weight.
 * Create requires non-empty IDs and leaves every tuning value null, so a fresh profile carries no
 * tuning until its setters run.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Inertial physics tuning for a locomotive (§19.1.1).
/// </summary>
public class LocomotivePhysicsProfile : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; private set; }

    /// <summary>Acceleration inertia factor (non-negative).</summary>
    public decimal? AccelerationInertia { get; private set; }
    /// <summary>Deceleration inertia factor (non-negative).</summary>
    public decimal? DecelerationInertia { get; private set; }
    /// <summary>Brake compensation value.</summary>
    public decimal? BrakeCompensation { get; private set; }
    /// <summary>Momentum factor (non-negative).</summary>
    public decimal? MomentumFactor { get; private set; }
    /// <summary>When true, use the loaded weight; when false, use the empty weight.</summary>
    public bool UseLoadedWeight { get; private set; }

    private LocomotivePhysicsProfile() { }

    public static LocomotivePhysicsProfile Create(Guid organizationId, Guid rollingStockId)
    {
        // Guid.Empty counts as missing for both IDs, and each failure throws before any instance
        // exists.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("RollingStockId is required.", nameof(rollingStockId));

        return new LocomotivePhysicsProfile
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetInertia(decimal? accelerationInertia, decimal? decelerationInertia)
    {
        // Both values are checked before either is assigned, so a single negative value leaves
        // both inertias unchanged. Null passes and clears the value, and zero is allowed.
        if ((accelerationInertia.HasValue && accelerationInertia.Value < 0m)
            || (decelerationInertia.HasValue && decelerationInertia.Value < 0m))
            throw new ArgumentException("Inertia values must be non-negative.");

        AccelerationInertia = accelerationInertia;
        DecelerationInertia = decelerationInertia;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// There is no range check here, so a negative compensation is accepted, unlike in the inertia
    /// and momentum setters.
    /// </summary>
    public void SetBrakeCompensation(decimal? brakeCompensation)
    {
        BrakeCompensation = brakeCompensation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMomentumFactor(decimal? momentumFactor)
    {
        if (momentumFactor.HasValue && momentumFactor.Value < 0m)
            throw new ArgumentException("MomentumFactor must be non-negative.", nameof(momentumFactor));
        MomentumFactor = momentumFactor;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Defaults to false, so a new profile uses the empty weight.
    /// </summary>
    public void SetWeightSource(bool useLoadedWeight)
    {
        UseLoadedWeight = useLoadedWeight;
        UpdatedAt = DateTime.UtcNow;
    }
}
