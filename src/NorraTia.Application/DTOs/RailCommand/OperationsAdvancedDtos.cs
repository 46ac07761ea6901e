/*
 * Carries operating-mode transition records and operations analytics to callers.
 * OperatingModeTransitionDto is an immutable copy of an OperatingModeTransition entity, built by
 * From. The analytics classes are mutable containers. OperationsAnalyticsDto holds totals for one
 * period and nests lists of session summaries, event-type breakdowns and busiest nodes. None of
 * them compute anything; the values are set by whoever builds them.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

public sealed class OperatingModeTransitionDto
{
    public required Guid Id { get; init; }
    public required Guid TrainId { get; init; }
    /// <summary>
    /// FromMode is nullable while ToMode is required, so a transition can be recorded with no prior
    /// mode.
    /// </summary>
    public string? FromMode { get; init; }
    public required string ToMode { get; init; }
    public required string Origin { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Both session links are optional and independent, so a transition may point at a mesh
    /// session, an ops session, both or neither.
    /// </summary>
    public Guid? MeshSessionId { get; init; }
    public Guid? OpsSessionId { get; init; }
    public required DateTime OccurredAt { get; init; }

    /// <summary>
    /// From copies each property one-to-one. Because the DTO uses required members, adding a new
    /// required property without setting it in this initializer is a compile error.
    /// </summary>
    public static OperatingModeTransitionDto From(OperatingModeTransition t) => new()
    {
        Id = t.Id,
        TrainId = t.TrainId,
        FromMode = t.FromMode,
        ToMode = t.ToMode,
        Origin = t.Origin,
        Reason = t.Reason,
        MeshSessionId = t.MeshSessionId,
        OpsSessionId = t.OpsSessionId,
        OccurredAt = t.OccurredAt
    };
}

public class OperationsAnalyticsDto
{
    public int TotalSessions { get; set; }
    public int CompletedSessions { get; set; }
    public int ActiveSessions { get; set; }
    public double AverageSessionDurationMinutes { get; set; }
    public int TotalEvents { get; set; }
    public int TotalTrainMoves { get; set; }
    public int TotalTurnoutsThrown { get; set; }
    public int TotalSignalChanges { get; set; }
    public int TotalEmergencyStops { get; set; }
    public int UniqueParticipants { get; set; }
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    /// <summary>
    /// TimePeriod defaults to an empty string rather than null, while the period bounds above stay
    /// nullable.
    /// </summary>
    public string TimePeriod { get; set; } = string.Empty;
    /// <summary>
    /// The nested lists start as empty collections, so consumers can iterate them without null
    /// checks.
    /// </summary>
    public List<SessionSummaryDto> RecentSessions { get; set; } = [];
    public List<EventTypeBreakdownDto> EventBreakdown { get; set; } = [];
    public List<BusiestNodeDto> BusiestNodes { get; set; } = [];
}

public class SessionSummaryDto
{
    public Guid SessionId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public double DurationMinutes { get; set; }
    public int ParticipantCount { get; set; }
    public int EventCount { get; set; }
    public int TrainMoveCount { get; set; }
    public string? Era { get; set; }
}

public class EventTypeBreakdownDto
{
    public string EventType { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Percentage is a decimal stored next to the integer Count. Nothing here derives one from the
    /// other, so the builder must keep them consistent.
    /// </summary>
    public decimal Percentage { get; set; }
}

public class BusiestNodeDto
{
    public Guid NodeId { get; set; }
    public string NodeName { get; set; } = string.Empty;
    public string NodeType { get; set; } = string.Empty;
    public int EventCount { get; set; }
}
