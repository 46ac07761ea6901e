/*
 * Carries one edge's track condition rollup as an immutable record, pairing raw counts and segment
 * length with nullable derived scores and a derivation time.
 */
namespace NorraTia.Application.DTOs.RailCommand.Engineering;

/// <summary>
/// One row of the per-edge track condition rollup.
/// </summary>
public sealed record TrackConditionSegmentDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to an empty string, so it is never null even when the producer leaves it unset.
    /// </summary>
    public string PublicId { get; init; } = string.Empty;
    public Guid LayoutId { get; init; }
    public Guid EdgeId { get; init; }
    public Guid? CrossEdgeId { get; init; }
    public int FraTrackClass { get; init; }
    public int DefectCount { get; init; }
    public int DefectiveTieCount { get; init; }
    public int TotalTieCount { get; init; }
    public int GeometryExceptionCount { get; init; }
    public decimal SegmentLengthFt { get; init; }
    public DateTime? LastInspectedAt { get; init; }
    /// <summary>
    /// These nullable fields have no default, so they read null unless the producer sets them.
    /// </summary>
    public decimal? TqiScore { get; init; }
    public decimal? TieConditionIndexPct { get; init; }
    public decimal? DefectDensity { get; init; }
    public DateTime? DerivedAt { get; init; }
    public string? TqiBand { get; init; }
}
