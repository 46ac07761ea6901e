namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// A layout industry's concrete foundation in canonical reference data
/// (REFACTORING_SPEC §6.14). The existing <see cref="LayoutIndustry"/> table is
/// fictional layout content; this join table adds optional links out to canonical
/// <see cref="EconomyIndustry"/> slots, per industry class.
/// </summary>
/// <remarks>
/// <para>
/// <b>Reference path only.</b> At static/empty era the engine queries
/// <c>EconomyIndustry</c> directly; it never reads <c>LayoutIndustry</c> and is
/// unchanged by this table existing.
/// </para>
/// <para>
/// No per-commodity anchor. A <c>LayoutIndustry</c>'s commodities are
/// orientation-derivation output (switches determine I/O orientation, which
/// determines what each industry loads/unloads), not committed layout data —
/// there is no column we can safely read at authoring time. Anchoring at the
/// industry class (demand-share vetoes supply) is the only committed layer.
/// </para>
/// <para>
/// Optimistically multi-organization: each layout designs against its own
/// organization's canonical slots.
/// </para>
/// </remarks>
public class LayoutIndustryAnchor : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The organization that owns both the layout and the layout's canonical slots.
    /// Two orgs may anchor the same <c>LayoutIndustryId</c> to different foundations.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>The day-layer layout industry being designed.</summary>
    public Guid LayoutIndustryId { get; private set; }

    /// <summary>The era-agnostic reference foundation named 1910 (the family).</summary>
    public Guid AnchoredEconomyIndustryId { get; private set; }

    /// <summary>
    /// Fraction of this foundation's consumption the layout captures, in (0, 1].
    /// The complement (1 − DemandShare) is source-veto-eligible to a sibling segment.
    /// </summary>
    public decimal DemandShare { get; private set; }

    /// <summary>Living era this anchor takes effect. Null = not time-bounded on the low side.</summary>
    public string? EffectiveFromEra { get; private set; }

    /// <summary>Living era this anchor stops applying. Null = still active.</summary>
    public string? EffectiveToEra { get; private set; }

    private LayoutIndustryAnchor() { } // EF Core

    public static LayoutIndustryAnchor Create(
        Guid organizationId,
        Guid layoutIndustryId,
        Guid anchoredEconomyIndustryId,
        decimal demandShare,
        RailroadEra? effectiveFromEra = null,
        RailroadEra? effectiveToEra = null)
    {
        // Every id must be non-empty because this anchor is always tenant-scoped; there is no
        // canonical (null org) form.
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId required", nameof(organizationId));
        if (layoutIndustryId == Guid.Empty) throw new ArgumentException("LayoutIndustryId required", nameof(layoutIndustryId));
        if (anchoredEconomyIndustryId == Guid.Empty) throw new ArgumentException("AnchoredEconomyIndustryId required", nameof(anchoredEconomyIndustryId));
        // The lower bound is exclusive: a zero share would anchor the industry while capturing
        // none of its demand. Example: 0.25 leaves 0.75 for a sibling segment.
        if (demandShare <= 0m || demandShare > 1m)
            throw new ArgumentOutOfRangeException(nameof(demandShare), "DemandShare must be in (0, 1].");

        return new LayoutIndustryAnchor
        {
            OrganizationId = organizationId,
            LayoutIndustryId = layoutIndustryId,
            AnchoredEconomyIndustryId = anchoredEconomyIndustryId,
            DemandShare = demandShare,
            EffectiveFromEra = effectiveFromEra?.ToString(),
            EffectiveToEra = effectiveToEra?.ToString(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The same (0, 1] rule as Create, so a share can never be moved out of range after
    /// construction.
    /// </summary>
    public void SetDemandShare(decimal demandShare)
    {
        if (demandShare <= 0m || demandShare > 1m)
            throw new ArgumentOutOfRangeException(nameof(demandShare), "DemandShare must be in (0, 1].");

        DemandShare = demandShare;
        UpdatedAt = DateTime.UtcNow;
    }
}
