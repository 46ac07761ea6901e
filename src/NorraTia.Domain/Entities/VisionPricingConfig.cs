/*
 * Holds the parameters for per-photo vision pricing, either as a global row with no organization
 * or as an override for one organization. All construction goes through one private constructor,
 * which copies values without checking them. CreateGlobal and CreateTenant only build the object.
 * CreateAndRaise also sets CreatedAt and records a VisionPricingChangedDomainEvent. Update
 * overwrites every pricing field except OrganizationId and records the same event with the new
 * values.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Configurable pricing for vision analysis per photo cost calculations.
/// Global config (OrganizationId = null) provides production defaults.
/// Per-tenant override (OrganizationId = org) enables custom pricing for specific organizations.
/// </summary>
public class VisionPricingConfig : BaseEntity
{
    public Guid? OrganizationId { get; private set; }
    public int BasePerPhotoCents { get; private set; }
    public decimal ConfidenceMultiplier { get; private set; }
    public decimal BaseConfidenceCents { get; private set; }
    public int MinimumPhotoCostCents { get; private set; }
    public int? MaxPhotoCostCents { get; private set; }
    /// <summary>
    /// The factories set this to the nowUtc they are given; only Update accepts a separate
    /// effective date.
    /// </summary>
    public DateTime EffectiveFromUtc { get; private set; }
    public string? ModelName { get; private set; }
    public string? ModelVersion { get; private set; }

    private VisionPricingConfig() { }

    /// <summary>
    /// No range is enforced, so a minimum above the maximum or a negative base, for example, is
    /// stored as given.
    /// </summary>
    private VisionPricingConfig(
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

    /// <summary>
    /// Create a global default config (OrganizationId = null).
    /// Used when no tenant-specific override exists.
    /// </summary>
    public static VisionPricingConfig CreateGlobal(
        int basePerPhotoCents,
        decimal confidenceMultiplier,
        decimal baseConfidenceCents,
        int minimumPhotoCostCents,
        int? maxPhotoCostCents,
        DateTime nowUtc)
    {
        // No domain event is recorded and CreatedAt is not set here, which is what separates this
        // from CreateAndRaise.
        return new VisionPricingConfig(
            organizationId: null,
            basePerPhotoCents: basePerPhotoCents,
            confidenceMultiplier: confidenceMultiplier,
            baseConfidenceCents: baseConfidenceCents,
            minimumPhotoCostCents: minimumPhotoCostCents,
            maxPhotoCostCents: maxPhotoCostCents,
            effectiveFromUtc: nowUtc);
    }

    /// <summary>
    /// Create a per-tenant override config.
    /// Used for specific organizations with custom pricing rules.
    /// </summary>
    public static VisionPricingConfig CreateTenant(
        Guid organizationId,
        int basePerPhotoCents,
        decimal confidenceMultiplier,
        decimal baseConfidenceCents,
        int minimumPhotoCostCents,
        int? maxPhotoCostCents,
        DateTime nowUtc)
    {
        // Works like CreateGlobal but binds the config to the given organization. Guid.Empty is
        // not rejected.
        return new VisionPricingConfig(
            organizationId: organizationId,
            basePerPhotoCents: basePerPhotoCents,
            confidenceMultiplier: confidenceMultiplier,
            baseConfidenceCents: baseConfidenceCents,
            minimumPhotoCostCents: minimumPhotoCostCents,
            maxPhotoCostCents: maxPhotoCostCents,
            effectiveFromUtc: nowUtc);
    }

    /// <summary>
    /// Update existing pricing config with new values and emit domain event.
    /// </summary>
    public void Update(
        int basePerPhotoCents,
        decimal confidenceMultiplier,
        decimal baseConfidenceCents,
        int minimumPhotoCostCents,
        int? maxPhotoCostCents,
        DateTime effectiveFromUtc)
    {
        BasePerPhotoCents = basePerPhotoCents;
        ConfidenceMultiplier = confidenceMultiplier;
        BaseConfidenceCents = baseConfidenceCents;
        MinimumPhotoCostCents = minimumPhotoCostCents;
        MaxPhotoCostCents = maxPhotoCostCents;
        EffectiveFromUtc = effectiveFromUtc;
        // UpdatedAt takes the effective date rather than the current clock, so a future effective
        // date yields a future UpdatedAt.
        UpdatedAt = effectiveFromUtc;

        // The event reads the properties after they are assigned, so it carries the new values.
        // Update never changes OrganizationId, so the event names the same tenant, or null for the
        // global row.
        AddDomainEvent(new NorraTia.Domain.Events.Vision.VisionPricingChangedDomainEvent(
            OrganizationId,
            BasePerPhotoCents,
            ConfidenceMultiplier,
            BaseConfidenceCents,
            MinimumPhotoCostCents,
            MaxPhotoCostCents,
            EffectiveFromUtc));
    }

    /// <summary>
    /// Create a new pricing config with domain event emission.
    /// </summary>
    public static VisionPricingConfig CreateAndRaise(
        Guid? organizationId,
        int basePerPhotoCents,
        decimal confidenceMultiplier,
        decimal baseConfidenceCents,
        int minimumPhotoCostCents,
        int? maxPhotoCostCents,
        DateTime nowUtc)
    {
        // CreatedAt comes from the caller's nowUtc, the same instant used for EffectiveFromUtc, so
        // the two match.
        var config = new VisionPricingConfig(
            organizationId: organizationId,
            basePerPhotoCents: basePerPhotoCents,
            confidenceMultiplier: confidenceMultiplier,
            baseConfidenceCents: baseConfidenceCents,
            minimumPhotoCostCents: minimumPhotoCostCents,
            maxPhotoCostCents: maxPhotoCostCents,
            effectiveFromUtc: nowUtc)
        {
            CreatedAt = nowUtc
        };

        // Built from the stored properties after construction, so the event and the entity carry
        // identical values.
        config.AddDomainEvent(new NorraTia.Domain.Events.Vision.VisionPricingChangedDomainEvent(
            config.OrganizationId,
            config.BasePerPhotoCents,
            config.ConfidenceMultiplier,
            config.BaseConfidenceCents,
            config.MinimumPhotoCostCents,
            config.MaxPhotoCostCents,
            config.EffectiveFromUtc));

        return config;
    }
}
