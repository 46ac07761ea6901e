namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service-layer timetable intent for AT-TT planning. Mirrors the timetable
/// APC's `AutoTrainSchedulingService.ScheduleIntent` shape. Kept in the
/// Application layer so the Shell can name these DTOs without reaching into
/// `Domain` (mirrors the `AutoTrainHandle` / `AutoTrainStatus` pattern from
/// `Interfaces-auto-train-driver-343`, ADR 0008).
/// </summary>
public sealed record AutoTrainTimetableIntentDto(
    string? TrainId,
    string? OriginBlockId,
    string? DestinationBlockId,
    string? RequesterId = null,
    string? SourceSurface = null);

/// <summary>
/// Service-layer mirror of one persisted AT-TT timetable row (timetable APC —
/// `Contracts.AutoTrainTimetableEntry`). Plain Application-level record so the
/// Shell can name the reply types of the new AT-TT reentry effects without
/// re-implementing the service contract types.
/// </summary>
public sealed record AutoTrainTimetableEntryDto(
    Guid EntryId,
    string Label,
    DateTime FireTime,
    AutoTrainScheduleRecurrence Recurrence,
    AutoTrainScheduleStatus Status,
    AutoTrainTimetableIntentDto Intent,
    string? SkipReason,
    DateTime? LastFiredAt);
