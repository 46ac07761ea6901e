/*
 * Immutable result shapes, each container scoped by OrganizationId and EraCode, holding KPI tiles,
 * network-wide figures, per-division cells, alerts, programs and peer rows. Strings default to
 * empty and lists to empty arrays, so a consumer never reads null from those members when a
 * producer leaves them unset. Every value is fixed at construction through init accessors or
 * record positional parameters.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

public sealed class CooKpiSnapshotDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    /// <summary>
    /// Each tile's Value and Band are strings, so a tile carries display-ready text rather than a
    /// number to sort or compute on.
    /// </summary>
    public IReadOnlyList<CooKpiTileDto> Tiles { get; init; } = Array.Empty<CooKpiTileDto>();
}

public sealed record CooKpiTileDto(
    string Label,
    string Value,
    string Band,
    bool IsApproximate,
    string? Trend = null);

public sealed class CooNetworkStateDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public int ActiveCarriers { get; init; }
    public int ActiveLayouts { get; init; }
    public decimal OnTimeCompositePct { get; init; }
    public decimal CapacityUtilizationPct { get; init; }
    /// <summary>
    /// Basis points put 100% at 10000, so an 85.5% ratio is 8550 and a short can hold up to 32767,
    /// or 327.67%; null means no ratio is reported.
    /// </summary>
    public short? OperatingRatioBasisPoints { get; init; }
    public string AttributionLine { get; init; } = string.Empty;
    public string DigestParagraph { get; init; } = string.Empty;
    public DateTime LastRefreshUtc { get; init; }
}

public sealed class CooDivisionStatusDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public IReadOnlyList<CooDivisionCellDto> Divisions { get; init; } = Array.Empty<CooDivisionCellDto>();
}

/// <summary>
/// CapacityUtilizationPct here is a whole-number int, while the network-level capacity and on-time
/// figures are decimals.
/// </summary>
public sealed record CooDivisionCellDto(
    string Name,
    decimal OnTimePercent,
    int CapacityUtilizationPct,
    CooDivisionState State);

public sealed class CooActiveAlertsDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public IReadOnlyList<CooActiveAlertDto> Alerts { get; init; } = Array.Empty<CooActiveAlertDto>();
    public DateTime LastRefreshUtc { get; init; }
}

/// <summary>
/// DecisionByUtc is a UTC timestamp, matching LastRefreshUtc on the container.
/// </summary>
public sealed record CooActiveAlertDto(
    string Key,
    string Tag,
    string Body,
    CooAlertSeverity Severity,
    DateTime DecisionByUtc);

public sealed class CooStrategicProgramsDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public IReadOnlyList<CooProgramDto> Programs { get; init; } = Array.Empty<CooProgramDto>();
}

public sealed record CooProgramDto(
    string Name,
    int PercentComplete,
    string Category,
    bool IsApproximate);

public sealed class CooPeerBenchmarkingDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public string MetricLabel { get; init; } = string.Empty;
    public IReadOnlyList<CooPeerRowDto> Rows { get; init; } = Array.Empty<CooPeerRowDto>();
    /// <summary>
    /// Unlike the tile and program records, where IsApproximate is a required argument, this flag
    /// starts as true and must be set to false explicitly.
    /// </summary>
    public bool IsApproximate { get; init; } = true;
}
