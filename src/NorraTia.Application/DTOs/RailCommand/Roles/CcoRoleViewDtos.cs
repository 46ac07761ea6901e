using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// One KPI tile on the CCO review. Band is the performance tint.
/// IsApproximate flags values that are proxies rather than direct measures.
/// </summary>
public sealed record CcoKpiTileDto(
    string Label,
    string Value,
    string Band,
    bool IsApproximate = false,
    string? Trend = null);

public sealed class CcoKpiSnapshotDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list rather than null, so consumers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<CcoKpiTileDto> Tiles { get; init; } = [];
}

/// <summary>
/// Health uses the domain enum directly, while the revenue and status fields arrive as display
/// text.
/// </summary>
public sealed record CcoCustomerCellDto(
    string Name,
    string RevenueLabel,
    string StatusTag,
    CcoCustomerHealth Health,
    decimal SatisfactionScore);

/// <summary>
/// Customer-health digest paragraph.
/// </summary>
public sealed class CcoCustomerHealthDigestDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public int AtRiskCustomers { get; init; }
    public int HealthyCustomers { get; init; }
    public decimal AverageSatisfaction { get; init; }
    public string AttributionLine { get; init; } = string.Empty;
    public string DigestParagraph { get; init; } = string.Empty;
}

/// <summary>
/// One commercial program row on the CCO review.
/// </summary>
public sealed record CcoProgramDto(
    string Name,
    int PercentComplete,
    string Category,
    bool IsApproximate);

public sealed class CcoCommercialProgramsDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public IReadOnlyList<CcoProgramDto> Programs { get; init; } = [];
}

/// <summary>
/// Value and Rank are preformatted strings, so rows sort by the order the producer supplies, not
/// numerically.
/// </summary>
public sealed record CcoPeerRowDto(
    string Railroad,
    string Value,
    string Rank,
    bool IsOurs);

public sealed class CcoPeerBenchmarkingDto
{
    public Guid OrganizationId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public string MetricLabel { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so the benchmark is flagged as approximate unless the producer sets false
    /// explicitly.
    /// </summary>
    public bool IsApproximate { get; init; } = true;
    public IReadOnlyList<CcoPeerRowDto> Rows { get; init; } = [];
}

public sealed record CcoCompareCellDto(string Dimension, string Value);
public sealed record CcoStakeholderQuoteDto(string Role, string Speaker, string Quote);

/// <summary>
/// Detail for a single new-business prospect. Combines the compare grid
/// with the triangulation block of stakeholder quotes.
/// </summary>
public sealed class CcoNewBusinessSlotDetailDto
{
    public string CustomerKey { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string Situation { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a prospect is flagged as approximate unless the producer marks it as a
    /// direct measure.
    /// </summary>
    public bool IsApproximate { get; init; } = true;
    /// <summary>
    /// Starts empty, so a prospect with no grid or quotes still serialises as empty arrays.
    /// </summary>
    public IReadOnlyList<CcoCompareCellDto> CompareGrid { get; init; } = [];
    public IReadOnlyList<CcoStakeholderQuoteDto> Triangulation { get; init; } = [];
}
