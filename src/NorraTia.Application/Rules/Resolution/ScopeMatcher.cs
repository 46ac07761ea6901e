using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// Matches a <see cref="RuleOverride"/>'s geographic and element scope against a
/// <see cref="RuleResolutionContext"/>, and computes the override's specificity score for
/// most-specific-wins ordering.
/// </summary>
/// <remarks>
/// An override applies when EVERY non-null geographic/element scope field is satisfied — nulls
/// mean "any". Specificity depth (descending): Cell(50) > District(40) > Subdivision(30) >
/// Division(20) > Layout(10), then Element instance(+7) / Element class(+3), +1 for a temporal
/// bulletin.
/// </remarks>
public static class ScopeMatcher
{
    /// <summary>
    /// Depths step by 10 so the element and temporal extras (at most 7 + 1 = 8) never lift an
    /// override past the next geographic level.
    /// </summary>
    public const int LayoutDepth = 10;
    public const int DivisionDepth = 20;
    public const int SubdivisionDepth = 30;
    public const int DistrictDepth = 40;
    public const int CellDepth = 50;
    /// <summary>
    /// Class plus bulletin (3 + 1 = 4) still ranks below an instance override (7), keeping instance
    /// above class.
    /// </summary>
    public const int ElementClassScore = 3;
    public const int ElementInstanceScore = 7;
    public const int TemporalBulletinBonus = 1;

    /// <summary>True when the override's geographic scope contains the context's current location.</summary>
    public static bool MatchesGeographicScope(RuleOverride ov, RuleResolutionContext context)
    {
        // Each level is checked on its own, so an override naming a cell but no district still
        // applies anywhere that cell is current.
        if (ov.LayoutId is { } layoutId && layoutId != context.CurrentLayoutId) return false;
        if (ov.DivisionId is { } divisionId && divisionId != context.CurrentDivisionId) return false;
        if (ov.SubdivisionId is { } subdivisionId && subdivisionId != context.CurrentSubdivisionId) return false;
        if (ov.DistrictId is { } districtId && districtId != context.CurrentDistrictId) return false;
        if (ov.CellId is { } cellId && cellId != context.CurrentCellId) return false;
        return true;
    }

    /// <summary>True when the override's element scope matches the context's current element.</summary>
    public static bool MatchesElementScope(RuleOverride ov, RuleResolutionContext context)
    {
        if (ov.ElementInstanceId is { } instanceId && instanceId != context.CurrentElementInstanceId) return false;
        // An empty class string is treated like null, so it means any element rather than a class
        // nobody has.
        if (!string.IsNullOrEmpty(ov.ElementClass) && !context.CurrentElementClasses.Contains(ov.ElementClass)) return false;
        return true;
    }

    /// <summary>True when the override applies in the given context (geographic AND element scope).</summary>
    public static bool Matches(RuleOverride ov, RuleResolutionContext context) =>
        MatchesGeographicScope(ov, context) && MatchesElementScope(ov, context);

    /// <summary>Total specificity score for ordering an override among the candidates.</summary>
    public static int SpecificityScore(RuleOverride ov) =>
        GeographicDepth(ov) + ElementScore(ov) + TemporalBonus(ov);

    /// <summary>The depth of the deepest non-null geographic scope field (or 0 for none).</summary>
    public static int GeographicDepth(RuleOverride ov)
    {
        // Checked deepest first so only the single deepest level counts; a cell override that also
        // names a division scores 50, not 70.
        if (ov.CellId.HasValue) return CellDepth;
        if (ov.DistrictId.HasValue) return DistrictDepth;
        if (ov.SubdivisionId.HasValue) return SubdivisionDepth;
        if (ov.DivisionId.HasValue) return DivisionDepth;
        if (ov.LayoutId.HasValue) return LayoutDepth;
        return 0;
    }

    /// <summary>Score for element scope: instance-specific beats class-specific.</summary>
    public static int ElementScore(RuleOverride ov)
    {
        // Instance wins over class when both are set, so the scores never add: 7, not 10.
        if (ov.ElementInstanceId.HasValue) return ElementInstanceScore;
        if (!string.IsNullOrEmpty(ov.ElementClass)) return ElementClassScore;
        return 0;
    }

    /// <summary>+1 bonus for a temporal bulletin (one with an effective-to bound).</summary>
    public static int TemporalBonus(RuleOverride ov) =>
        ov.EffectiveTo.HasValue ? TemporalBulletinBonus : 0;
}
