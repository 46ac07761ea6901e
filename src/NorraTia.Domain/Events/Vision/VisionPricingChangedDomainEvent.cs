/*
 * Announces a change to vision pricing settings: the per-photo base and minimum cost in cents, an
 * optional maximum, two confidence-related values, and when the change takes effect. It can be
 * scoped to one organization.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events.Vision;

/// <summary>
/// Domain event raised when vision pricing changes.
/// </summary>
public sealed class VisionPricingChangedDomainEvent : IDomainEvent
{
    public Guid? OrganizationId { get; }
    public int BasePerPhotoCents { get; }
    public decimal ConfidenceMultiplier { get; }
    public decimal BaseConfidenceCents { get; }
    public int MinimumPhotoCostCents { get; }
    public int? MaxPhotoCostCents { get; }
    public DateTime EffectiveFromUtc { get; }
    /// <summary>
    /// A null OrganizationId marks the pricing as global rather than tied to one organization.
    /// </summary>
    public bool IsGlobal => OrganizationId == null;
    /// <summary>
    /// OccurredAt is set by the initializer when the event is built. It is separate from
    /// EffectiveFromUtc, which the caller supplies and which may lie in the past or future.
    /// </summary>
    public DateTime OccurredAt { get; } = DateTime.UtcNow;

    public VisionPricingChangedDomainEvent(
        Guid? organizationId,
        int basePerPhotoCents,
        decimal confidenceMultiplier,
        decimal baseConfidenceCents,
        int minimumPhotoCostCents,
        int? maxPhotoCostCents,
        DateTime effectiveFromUtc)
    {
        OrganizationId = organizationId;
        BasePerPhotoCents = basePerPhotoCents;
        ConfidenceMultiplier = confidenceMultiplier;
        BaseConfidenceCents = baseConfidenceCents;
        MinimumPhotoCostCents = minimumPhotoCostCents;
        MaxPhotoCostCents = maxPhotoCostCents;
        EffectiveFromUtc = effectiveFromUtc;
    }
}
