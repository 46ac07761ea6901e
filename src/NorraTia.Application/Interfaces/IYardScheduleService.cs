using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of applying an era preset as a yard's timetable cycle.
/// </summary>
public sealed record CycleDateSelectionResult
{
    /// <summary>
    /// Whether the era was successfully applied to the schedule.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Error message if application failed; null on success.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Era code that was applied.
    /// </summary>
    public string EraCode { get; init; }

    /// <summary>
    /// Target cycle year set for the schedule.
    /// </summary>
    public int TargetCycleYear { get; init; }

    /// <summary>
    /// Number of landmark episodes preserved from the schedule.
    /// </summary>
    public int LandmarkEpisodesPreserved { get; init; }

    /// <summary>
    /// Number of alternate dates selected for non-landmark slots.
    /// </summary>
    public int AlternateDatesSelected { get; init; }

    /// <summary>
    /// Number of dates that used fallback selection logic.
    /// </summary>
    public int FallbacksUsed { get; init; }

    /// <summary>
    /// Schedule ID on success.
    /// </summary>
    public int? ScheduleId { get; init; }
}

/// <summary>
/// Candidate historical date for alternate era selection with weighted scoring.
/// </summary>
public sealed record AlternateDateCandidate
{
    /// <summary>
    /// Date being scored for one non-landmark slot; the fields below are per-candidate and carry no
    /// ordering or range check of their own.
    /// </summary>
    public required DateTime HistoricalDate { get; init; }

    /// <summary>
    /// Overall score used to rank candidates against each other; how it combines the four component
    /// scores is not fixed by this record.
    /// </summary>
    public required decimal SelectionScore { get; init; }

    /// <summary>
    /// Component score for the date's historical weight, kept apart so a caller can explain or
    /// re-weight a selection.
    /// </summary>
    public required decimal HistoricalSignificanceScore { get; init; }

    public required decimal RailroadImpactScore { get; init; }

    /// <summary>
    /// Component score for how much play the date adds on the layout, distinct from real-world
    /// impact above.
    /// </summary>
    public required decimal GameplayValueScore { get; init; }

    public required decimal NoveltyScore { get; init; }

    /// <summary>
    /// Null when no title was proposed; callers must supply their own label.
    /// </summary>
    public string? SuggestedTitle { get; init; }

    /// <summary>
    /// Null when no explanation was recorded for the pick.
    /// </summary>
    public string? SelectionReason { get; init; }
}

/// <summary>
/// Day-by-day result from the demand engine service.
/// </summary>
public sealed record DemandEngineDayResult(
    DateTime SimDate,
    string EraCode,
    int ShipmentsCreated,
    int LegsCreated,
    int PlayerTaggedShipments,
    int RegionCommodityTuples,
    string Guidance);

/// <summary>
/// Monthly throughput ceiling based on hub tier.
/// </summary>
public sealed record MonthlyThroughputCeiling(
    Guid LayoutId,
    int MonthlyCeilingCars,
    int CarsPerSession,
    int SessionsPerMonth,
    NodeTier Tier);
