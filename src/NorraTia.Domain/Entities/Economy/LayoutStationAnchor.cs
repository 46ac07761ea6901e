namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// A layout line's concrete station foundation in canonical reference data
/// (REFACTORING_SPEC §6.14). The existing <see cref="LayoutNetworkConnection"/>
/// table holds the human-drawn line↔station geometry; this join table adds the
/// optional forward link from that geometry out to a canonical
/// <see cref="PopulationCenter"/> foundation.
/// </summary>
/// <remarks>
/// <para>
/// <b>Reference path only.</b> At static/empty era the engine queries
/// <c>PopulationCenter</c> directly and never reads <c>LayoutNetworkConnection</c>;
/// this table is never consulted by the engine. Adding rows here changes nothing
/// about today's run.
/// </para>
/// <para>
/// <b>Line↔station geometry stays authored, never canonical.</b> This table
/// anchors what a layout line <i>serves</i> (a ridership catchment), not the
/// geometry between the endpoints — distance/grade/track remain per-decade
/// regenerable derivations.
/// </para>
/// <para>
/// This is an <i>additional</i> link, not a replacement for
/// <see cref="PopulationCenter.NearestStationNodeId"/> (the chain-walk's single
/// attach anchor); the two may legitimately disagree and serve different
/// consumers.
/// </para>
/// <para>
/// Optimistically multi-organization: each layout designs against its own
/// organization's canonical foundation.
/// </para>
/// </remarks>
public class LayoutStationAnchor : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The organization that owns both the layout and the layout's canonical
    /// stations. Two orgs may anchor the same layout geometry to different
    /// foundations.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The day-layer geometry being anchored — the authored human-drawn
    /// <c>LayoutNetworkConnection</c> line.
    /// </summary>
    public Guid LayoutNetworkConnectionId { get; private set; }

    /// <summary>
    /// The era-agnostic reference foundation named 1910 (the family) — the
    /// canonical <see cref="PopulationCenter"/> this station serves.
    /// </summary>
    public Guid AnchoredPopulationCenterId { get; private set; }

    /// <summary>
    /// This station's share of the anchored center's passenger demand, in
    /// (0, 1] — the one-to-many breakdown LayoutIndustryAnchor's DemandShare
    /// provides for the industry side.
    /// </summary>
    public decimal RidershipShare { get; private set; }

    /// <summary>Living era this anchor takes effect. Null = not time-bounded on the low side.</summary>
    public string? EffectiveFromEra { get; private set; }

    /// <summary>Living era this anchor stops applying. Null = still active.</summary>
    public string? EffectiveToEra { get; private set; }

    private LayoutStationAnchor() { } // EF Core

    public static LayoutStationAnchor Create(
        Guid organizationId,
        Guid layoutNetworkConnectionId,
        Guid anchoredPopulationCenterId,
        decimal ridershipShare,
        RailroadEra? effectiveFromEra = null,
        RailroadEra? effectiveToEra = null)
    {
        // All three ids are mandatory; Guid.Empty would make an anchor that links to nothing and
        // belongs to no tenant.
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId required", nameof(organizationId));
        if (layoutNetworkConnectionId == Guid.Empty) throw new ArgumentException("LayoutNetworkConnectionId required", nameof(layoutNetworkConnectionId));
        if (anchoredPopulationCenterId == Guid.Empty) throw new ArgumentException("AnchoredPopulationCenterId required", nameof(anchoredPopulationCenterId));
        // Zero is excluded because a station with no share of the center's demand has nothing to
        // anchor. Example: two stations at 0.6 and 0.4 split one center's riders.
        if (ridershipShare <= 0m || ridershipShare > 1m)
            throw new ArgumentOutOfRangeException(nameof(ridershipShare), "RidershipShare must be in (0, 1].");

        return new LayoutStationAnchor
        {
            OrganizationId = organizationId,
            LayoutNetworkConnectionId = layoutNetworkConnectionId,
            AnchoredPopulationCenterId = anchoredPopulationCenterId,
            RidershipShare = ridershipShare,
            EffectiveFromEra = effectiveFromEra?.ToString(),
            EffectiveToEra = effectiveToEra?.ToString(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Reapplies Create's range check so a later edit cannot put RidershipShare outside (0, 1].
    /// </summary>
    public void SetRidershipShare(decimal ridershipShare)
    {
        if (ridershipShare <= 0m || ridershipShare > 1m)
            throw new ArgumentOutOfRangeException(nameof(ridershipShare), "RidershipShare must be in (0, 1].");

        RidershipShare = ridershipShare;
        // Only UpdatedAt is touched; the era bounds and linked ids stay as created.
        UpdatedAt = DateTime.UtcNow;
    }
}
