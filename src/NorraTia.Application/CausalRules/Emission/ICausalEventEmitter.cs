using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities.RailCommand.Engineering;

namespace NorraTia.Application.CausalRules.Emission;

/// <summary>
/// Canonical event-type constants the engineering slices emit (ADR-0189 §2).
/// One place to keep the <c>TrackEdge → SlowOrderIssued (200 ms)</c>
/// and <c>TrackEdge → TrackConditionRed (100 ms)</c> chains aligned with the
/// producer side.
/// </summary>
public static class CausalEventTypes
{
    /// <summary>
    /// These strings are the event types that consumers match on, so renaming a value breaks any
    /// producer or consumer comparing against the old text.
    /// </summary>
    public const string SlowOrderIssued = "SlowOrderIssued";
    public const string TrackConditionRed = "TrackConditionRed";

    /// <summary>The entity-type tag every emitted envelope carries.</summary>
    public const string TrackEdgeEntityType = "TrackEdge";
}

/// <summary>
/// Emits the engineering causal events listed in <see cref="CausalEventTypes"/>.
/// </summary>
public interface ICausalEventEmitter
{
    /// <summary>
    /// The returned int is a count whose meaning is set by the implementation; the sim time is
    /// passed in rather than read from a clock.
    /// </summary>
    Task<int> EmitSlowOrderIssuedAsync(SlowOrderLog order, DateTime simTimeUtc, CancellationToken ct = default);

    /// <summary>
    /// The TQI score travels separately from the segment, so the caller decides which score
    /// triggered the red condition.
    /// </summary>
    Task<int> EmitTrackConditionRedAsync(TrackConditionSegment segment, decimal tqiScore, DateTime simTimeUtc, CancellationToken ct = default);
}
