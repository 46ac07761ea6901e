namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// One active override for a rule, carried verbatim from the server's <c>RuleOverride</c>
/// shape. The selector fields use empty-string wildcards.
/// </summary>
public sealed record RspkgRuleOverride
{
    /// <summary>The override's identifier.</summary>
    public required string Id { get; init; }

    /// <summary><c>OrgSystem</c> (org overlay) or <c>RailRoadSystem</c> (base).</summary>
    public string SessionType { get; init; } = "OrgSystem";

    /// <summary>Empty = wildcard.</summary>
    public string LayoutId { get; init; } = string.Empty;

    /// <summary>Empty = wildcard.</summary>
    public string DivisionId { get; init; } = string.Empty;

    /// <summary>Empty = wildcard.</summary>
    public string SubdivisionId { get; init; } = string.Empty;

    /// <summary>Empty = wildcard.</summary>
    public string DistrictId { get; init; } = string.Empty;

    /// <summary>Empty = wildcard.</summary>
    public string CellId { get; init; } = string.Empty;

    /// <summary>Empty = wildcard.</summary>
    public string ElementInstanceId { get; init; } = string.Empty;

    /// <summary>Empty = wildcard.</summary>
    public string ElementClass { get; init; } = string.Empty;

    /// <summary>
    /// True = parameter mode: the effective expression comes from
    /// <see cref="OverrideExpression"/>. False = enable/disable mode.
    /// </summary>
    public bool HasExpression { get; init; }

    /// <summary>Meaningful only when <see cref="HasExpression"/>.</summary>
    public string OverrideExpression { get; init; } = string.Empty;

    /// <summary>True = explicit disable for the sessions the selector matches.</summary>
    public bool IsDisabled { get; init; }

    /// <summary>Inclusive effective start (UTC-instant string), or empty for unbounded.</summary>
    public string EffectiveFrom { get; init; } = string.Empty;

    /// <summary>Inclusive effective end (UTC-instant string), or empty for unbounded.</summary>
    public string EffectiveTo { get; init; } = string.Empty;
}
