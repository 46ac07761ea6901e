using System;

namespace NorraTia.App.Services;

/// <summary>One incident’s full detail for the Inspector, read from the
/// persisted <c>Incidents</c> row (resolutions / escalations) or derived
/// from the computed <c>Incident</c>. <c>SourceRefId</c> links back to the
/// originating action / divergence / FOB so the Inspector can jump there.</summary>
public sealed record IncidentDetail(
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
    DateTime? AcknowledgedAt,
    DateTime? ResolvedAt,
    string? EscalatedToRole,
    string? Resolution,
    double? ResolutionMinutes,
    bool IsPromoted)
{
    /// <summary>
    /// An empty Guid counts as not persisted, so a row with a zero id is treated as derived from
    /// the computed incident.
    /// </summary>
    public bool IsPersisted => IncidentId is not null && IncidentId != Guid.Empty;
    public bool IsDerived => !IsPersisted;

    /// <summary>
    /// Brush key and source label come from OpenIncident helpers so the Inspector matches the
    /// open-incident list.
    /// </summary>
    public string SeverityBrushKey => OpenIncident.SeverityBrushKeyFor(Severity);
    /// <summary>
    /// Under an hour shows whole minutes, e.g. 45.4 gives "45 m"; from 60 up shows hours to one
    /// decimal, e.g. 90 gives "1.5 h".
    /// </summary>
    public string SourceKindLabel => OpenIncident.SourceKindLabelFor(SourceKind);

    /// <summary>Resolution time as minutes / hours for the Inspector.</summary>
    public string ResolutionLabel => ResolutionMinutes is { } m
        ? (m < 60 ? $"{m:0} m" : $"{m / 60.0:0.#} h")
        : "—";
}
