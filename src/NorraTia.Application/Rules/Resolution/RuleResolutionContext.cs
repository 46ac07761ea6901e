namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// The scope vector passed to <see cref="IRuleOverrideResolver.ResolveAsync"/>.
/// Carries every locator the resolver needs to walk the scope chain:
/// Organization, Layout, Division, Subdivision, District, Cell, ElementInstance.
///
/// <para>
/// Why a record of IDs (not entity references): the resolver runs in
/// compute-heavy paths where holding EF tracked entities would force a
/// tracking proxy on every match attempt. The matcher only needs the Ids.
/// </para>
/// </summary>
public sealed record RuleResolutionContext
{
    /// <summary>Organization scope. Mandatory — all overrides are scoped to an org.</summary>
    public required Guid OrganizationId { get; init; }

    /// <summary>
    /// Live operational session. Null when the caller wants the resolver to consider
    /// only ORG-SYS overrides. Allowed because some reports run outside an active session.
    /// </summary>
    public Guid? LiveSessionId { get; init; }

    /// <summary>
    /// Org-level configuration session (timeline root). Caller is expected to look
    /// this up via <c>MyRailsSession.GetOrCreateOrgSystemSessionAsync</c> — never
    /// invent one here, because that lookup is the canonical create-on-miss path
    /// and would fork the timeline if we re-implemented it.
    /// </summary>
    public required Guid OrgSystemSessionId { get; init; }

    /// <summary>
    /// Resolved date anchor. Already passed through
    /// <c>DateResolver.ResolveFinalEffectiveDate</c> by the caller — the resolver
    /// does NOT re-resolve, it only filters.
    /// </summary>
    public required DateOnly AsOfDate { get; init; }

    /// <summary>Layout the rule is being asked about (if scoped to one). Null matches any layout.</summary>
    public Guid? CurrentLayoutId { get; init; }

    /// <summary>Division scope. Null matches any division.</summary>
    public Guid? CurrentDivisionId { get; init; }

    /// <summary>Subdivision scope. Null matches any subdivision.</summary>
    public Guid? CurrentSubdivisionId { get; init; }

    /// <summary>District scope. Null matches any district.</summary>
    public Guid? CurrentDistrictId { get; init; }

    /// <summary>Cell scope. Null matches any cell.</summary>
    public Guid? CurrentCellId { get; init; }

    /// <summary>Element Instance scope. Null matches any element instance.</summary>
    public Guid? CurrentElementInstanceId { get; init; }

    /// <summary>
    /// Element-classification tag set on the current element (e.g.
    /// <c>{"yard_access", "siding", "inspection_pit"}</c>). Used by tag-scoped
    /// override matching. Empty set when no element classes are in play.
    /// </summary>
    public IReadOnlySet<string> CurrentElementClasses { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}
