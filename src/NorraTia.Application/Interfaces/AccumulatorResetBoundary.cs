namespace NorraTia.Application.Interfaces;

/// <summary>
/// B4 — Boundary value returned by
/// <see cref="IAccumulatorResetBoundaryProvider.DetectBoundary"/>.
/// </summary>
/// <remarks>
/// Drives the ContextAccumulator reset vocabulary expansion
/// (record-review v1.0 §B4): the accumulator's existing
/// <c>ResetForNewEpisode()</c> zeroes turn-level state for a new attempt
/// within one sit-down; the new <c>ResetForNewSession()</c> additionally
/// wipes the AccumulatedTags and FactFields bags so cross-episode habits
/// stop corrupting the profile vector across sessions.
/// </remarks>
public enum AccumulatorResetBoundary
{
    /// <summary>
    /// Episode resets turn state only; Session also clears the accumulated bags.
    /// </summary>
    Episode = 0,
    Session = 1,
    /// <summary>A layout's accumulators reset (PerLayout policy).</summary>
    Layout = 2,
    /// <summary>A carrier's accumulators reset (PerCarrier policy).</summary>
    Carrier = 3,
}
