namespace NorraTia.Application.DTOs.RailCommand.Roles;

// =====================================================================
// C-suite roll-up DTOs.
//
// CeoKpiSnapshotDto / CeoBriefItemDto feed the CEO strategic surfaces;
// CsuiteKpiTileDto is the shared KPI-strip tile.
// =====================================================================

/// <summary>
/// One KPI-strip tile: a label, its value, a tone, an optional trend and
/// whether the value is approximate.
/// </summary>
public sealed record CsuiteKpiTileDto(
    string Label,
    string Value,
    CsuiteKpiTone Tone = CsuiteKpiTone.Neutral,
    string? Trend = null,
    bool IsApprox = false);

/// <summary>
/// The CEO-strategic KPI strip (Overview surface) for a fiscal quarter.
/// <see cref="HasData"/> tells whether the tiles carry real data.
/// </summary>
public sealed record CeoKpiSnapshotDto(
    string FiscalQuarter,
    bool HasData,
    IReadOnlyList<CsuiteKpiTileDto> Tiles);

/// <summary>
/// One narrative brief item (Overview latest-briefs + Decisions index,
/// "What needs your attention" panel).
/// </summary>
public sealed record CeoBriefItemDto(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    string TimeLabel,
    CeoBriefSeverity Severity,
    bool IsApprox = false,
    bool IsGeneric = false);
