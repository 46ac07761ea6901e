using System;

namespace NorraTia.App.Services;

/// <summary>
/// One incident row as the Incident Queue renders it.
/// <para>
/// <b>Derived vs promoted.</b> <see cref="IncidentId"/> is null for an
/// un-promoted, system-derived row (bad-order, HOS-risk or ops-event
/// sources). A promoted row carries a real incident id
/// (<see cref="IsPromoted"/> true).
/// </para>
/// </summary>
public sealed record OpenIncident(
    Guid? IncidentId,
    Guid SourceRefId,
    string SourceKind,
    Guid LayoutId,
    string Territory,
    string Category,
    string Status,
    string Severity,
    string Title,
    string Description,
    DateTime OpenedAt,
    bool IsPromoted)
{
    /// <summary>Severity chip accent (RspStop/RspFix/RspAccent).</summary>
    public string SeverityBrushKey => SeverityBrushKeyFor(Severity);

    /// <summary>Source-kind chip label, already humanized.</summary>
    public string SourceKindLabel => SourceKindLabelFor(SourceKind);

    /// <summary>Second list line — category · status · timestamp.</summary>
    public string MetaLine => $"{Category} · {Status} · {OpenedAt:MMM d, HH:mm}";

    /// <summary>
    /// Matching is exact and case-sensitive; any other severity, including unknown values, falls
    /// back to the dimmed "RspCreamDim" key rather than failing, so a new severity still renders.
    /// </summary>
    public static string SeverityBrushKeyFor(string severity) => severity switch
    {
        "Critical" => "RspStop",
        "Major" => "RspFix",
        "Minor" => "RspAccent",
        _ => "RspCreamDim",
    };

    /// <summary>
    /// Unrecognised kinds pass through unchanged, so a new source kind shows its raw name instead
    /// of an empty chip; "Manual" is listed only to make the known set explicit.
    /// </summary>
    public static string SourceKindLabelFor(string sourceKind) => sourceKind switch
    {
        "Manual" => "Manual",
        "DerivedBadOrder" => "Bad Order",
        "DerivedHosRisk" => "HOS",
        "DerivedOpsEvent" => "Ops Event",
        _ => sourceKind,
    };
}
