namespace NorraTia.Application.Interfaces;

/// <summary>
/// B6 sub-spec (third sub-spec) — Per-block lifecycle state
/// tracked by <see cref="ISensorEventRingBuffer"/>.
/// </summary>
/// <remarks>
/// Spec: Brain/rc/B6_stutter_by_time_proximity_design_v1.0.md.
/// Spec §3.5: a single per-block state in the ring buffer header
/// chooses which window the per-detector loop in
/// <see cref="ISensorEventRingBuffer.StampStutterBatch"/> uses. Episode
/// boundary aligns with B4 - member flips Occupied -> Clear, runner
/// fires <c>ResetStutterAtEpisodeBoundary</c>, buffer drops back to
/// Clear and every detector resets its own per-detector timestamp
/// array to MinValue.
/// </remarks>
public enum BlockOccupancyState
{
    /// <summary>Default. 200ms window per spec §3.5.</summary>
    Clear = 0,

    /// <summary>15s window - last block of train in, anticipating exit.</summary>
    Approach = 1,

    /// <summary>0ms window per spec §3.5 - load-bearing for false-positive avoidance during station dwell.</summary>
    Occupied = 2,

    /// <summary>5s window - recent legit exit, articulated-engine reset stutter.</summary>
    ExitDebounce = 3,
}
