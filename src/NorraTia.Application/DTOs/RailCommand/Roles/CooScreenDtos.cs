namespace NorraTia.Application.DTOs.RailCommand.Roles;

// =====================================================================
// CoO screens — DTOs for the "Industry Peers & Cost Reality" view and the
// service-disruption detail.
// =====================================================================

/// <summary>
/// One row of the Industry Peers industry-benchmark comparison.
/// <see cref="IsOurs"/> marks the focus railroad's row, which the screen
/// emphasises.
/// </summary>
public sealed record CooPeerRowDto(
    string Railroad,
    string Value,
    string Rank,
    bool IsOurs);

/// <summary>
/// The service-disruption detail: the bipartite candidate options
/// with their pro/con/cost trade-offs and posterior probabilities, and the
/// per-stakeholder triangulation quotes.
///
/// Every list is empty by default.
/// </summary>
public sealed class CooServiceDisruptionDetailDto
{
    /// <summary>
    /// Non-null by default: AlertKey and Title start as empty strings, so consumers never see null
    /// here even when an initializer omits them.
    /// </summary>
    public string AlertKey { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>The situation one-liner.</summary>
    public string Situation { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so an instance built without setting this flag reads as approximate; a
    /// caller must set it to false explicitly to mark the detail as exact.
    /// </summary>
    public bool IsApproximate { get; init; } = true;
    /// <summary>Bipartite candidate options (hypothesis layer).</summary>
    public IReadOnlyList<CooDisruptionOptionDto> Options { get; init; } =
        Array.Empty<CooDisruptionOptionDto>();
    /// <summary>Per-stakeholder triangulation quotes (observation layer).</summary>
    public IReadOnlyList<CooStakeholderQuoteDto> Triangulation { get; init; } =
        Array.Empty<CooStakeholderQuoteDto>();
}

/// <summary>
/// One candidate response (containment) option. <see cref="ProbabilityPct"/>
/// is the posterior probability that this option is the right move;
/// <see cref="CostLabel"/> is the cost reading, e.g.
/// "-$1.4M blocked line · 2-5d remediation".
/// </summary>
public sealed record CooDisruptionOptionDto(
    string Name,
    string Pro,
    string Con,
    string CostLabel,
    int ProbabilityPct);

/// <summary>One stakeholder's quote feeding the disruption triangulation.</summary>
public sealed record CooStakeholderQuoteDto(
    string Role,
    string Speaker,
    string Quote);
