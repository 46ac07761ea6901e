namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Canonical settlement tariff for one (Era, SettlementCategory) cell. Rate timeline
/// (spec §4): a cell may hold several historical rows plus exactly one CURRENT row
/// (EffectiveToYear NULL) the provider resolves. Archived in-game eras reject edits;
/// Future is open for edits and never auto-deleted. OrganizationId NULL = canonical;
/// non-NULL = org private (unused in Spike 2 — the façade no longer writes tariffs).
/// Era is the RailroadEra member NAME (string), matching the codebase convention —
/// "effective era" is a first-class query key.
/// </summary>
public class SettlementTariff : BaseEntity, IModelerOverrideEntity
{
    /// <summary>RailroadEra member NAME (string).</summary>
    public string Era { get; private set; } = string.Empty;

    /// <summary>
    /// Unlike the other entities, these are typed enums rather than name strings; their storage
    /// mapping is not set here.
    /// </summary>
    public SettlementCategory Category { get; private set; }
    public SettlementRateUnit RateUnit { get; private set; }
    public SettlementTariffMode Mode { get; private set; }

    /// <summary>Amount per RateUnit in micro-cents — NULL when Mode == Excluded.</summary>
    public decimal? RatePerUnit { get; private set; }

    /// <summary>Per-pair flat fee in micro-cents (StopoverFlat) — NULL otherwise.</summary>
    public long? FlatFeeMicroCents { get; private set; }

    public bool IsActive { get; private set; }

    /// <summary>Optional §7.5 class key ("Boxcar50", "Tank12000", ...) else flat all-cars cost.</summary>
    public string? CarType { get; private set; }

    public int EffectiveFromYear { get; private set; }
    public int? EffectiveToYear { get; private set; }
    public int NominalCurrencyYear { get; private set; }

    public Guid? OrganizationId { get; private set; }

    private SettlementTariff() { } // EF Core

    public static SettlementTariff Create(
        string era,
        SettlementCategory category,
        SettlementRateUnit rateUnit,
        SettlementTariffMode mode,
        decimal? ratePerUnit,
        long? flatFeeMicroCents,
        bool isActive,
        int effectiveFromYear,
        int? effectiveToYear,
        int nominalCurrencyYear,
        string? carType = null,
        Guid? organizationId = null,
        string? createdBy = null)
    {
        // TryParse also accepts numeric strings and comma-separated names, so for example "3"
        // passes and is stored as typed rather than as a member name.
        if (!Enum.TryParse<RailroadEra>(era, out _))
            throw new ArgumentException($"Era must be a RailroadEra member name, got '{era}'", nameof(era));
        // Equal years are allowed, giving a one-year row; a null EffectiveToYear marks the cell's
        // current row.
        if (effectiveToYear.HasValue && effectiveToYear.Value < effectiveFromYear)
            throw new ArgumentException("EffectiveToYear must be >= EffectiveFromYear", nameof(effectiveToYear));
        // Only an active tariff needs an amount; an inactive one may carry neither rate nor fee.
        if (ratePerUnit is null && flatFeeMicroCents is null && isActive)
            throw new ArgumentException("An active tariff must carry RatePerUnit or FlatFeeMicroCents");
        if (organizationId is Guid orgIdGuard && orgIdGuard == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        return new SettlementTariff
        {
            Era = era,
            Category = category,
            RateUnit = rateUnit,
            Mode = mode,
            RatePerUnit = ratePerUnit,
            FlatFeeMicroCents = flatFeeMicroCents,
            IsActive = isActive,
            CarType = string.IsNullOrWhiteSpace(carType) ? null : carType.Trim(),
            EffectiveFromYear = effectiveFromYear,
            EffectiveToYear = effectiveToYear,
            NominalCurrencyYear = nominalCurrencyYear,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// None of Create's checks are repeated here: both amounts may be set to null on an active
    /// tariff.
    /// </summary>
    public void UpdateRate(decimal? ratePerUnit, long? flatFeeMicroCents)
    {
        RatePerUnit = ratePerUnit;
        FlatFeeMicroCents = flatFeeMicroCents;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Create's checks do not run here, so reactivating a tariff with no amounts is accepted.
    /// </summary>
    public void SetActive(bool active)
    {
        IsActive = active;
        UpdatedAt = DateTime.UtcNow;
    }
}
