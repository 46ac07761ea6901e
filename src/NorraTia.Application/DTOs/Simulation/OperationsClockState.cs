namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// The real-world clock state for the operations boundary engine, with
/// railroad-shift display formatting, real-time countdown to the next
/// shift, and boundary detection so the background service knows when
/// to fire a shift or daily boundary event.
/// </summary>
/// <remarks>
/// <para>This is a READ-ONLY projection.</para>
///
/// <para>The background service reads this state on every heartbeat tick
/// to update the frontend clock display and detect boundary crossings.
/// Boundary crossings are the SIGNAL to:</para>
/// <list type="bullet">
///   <item><description>Resolve NPC operator movements (every shift)</description></item>
///   <item><description>Fire traffic allocation events (every shift)</description></item>
///   <item><description>Advance the game day and regenerate demand (daily)</description></item>
///   <item><description>Check whether the user is due for a play session (weekly)</description></item>
/// </list>
/// </remarks>
public sealed record OperationsClockState
{
    /// <summary>
    /// Current railroad shift number (0–11).
    /// </summary>
    public required int ShiftNumber { get; init; }

    /// <summary>
    /// Game-time clock position within the day.
    /// </summary>
    public required TimeSpan GameTimeOfDay { get; init; }

    /// <summary>
    /// The game-time formatted as a 12-hour clock string (e.g.
    /// "7:42 AM").
    /// </summary>
    public required string GameTimeFormatted { get; init; }

    /// <summary>Railroad shift display name.</summary>
    public required string RailroadShiftName { get; init; }

    /// <summary>UTC timestamp when the current shift started.</summary>
    public required DateTime ShiftStartUtc { get; init; }

    /// <summary>UTC timestamp when the current shift will end (tick over to next shift).</summary>
    public required DateTime ShiftEndUtc { get; init; }

    /// <summary>Real-time until the current shift ends.</summary>
    public required TimeSpan RealTimeRemaining { get; init; }

    /// <summary>
    /// Game time remaining in the CURRENT SHIFT only. This is the value the
    /// READY screen MM:SS counter displays. NOT cumulative across shifts.
    /// </summary>
    public required TimeSpan GameTimeRemaining { get; init; }

    /// <summary>Elapsed fraction of the current shift (0.0–1.0).</summary>
    public required double ShiftProgress { get; init; }

    /// <summary>Clock ratio of game time to real time.</summary>
    public required int ClockRatio { get; init; }

    /// <summary>Real-time minutes per game-time hour.</summary>
    public required double RealMinutesPerGameHour { get; init; }

    /// <summary>Real-time minutes per railroad shift.</summary>
    public required double RealMinutesPerRailroadShift { get; init; }

    /// <summary>
    /// True when the game-time clock has just wrapped past the end of the day
    /// (shift 11 → shift 0). The background service uses this to fire
    /// the daily boundary logic.
    /// </summary>
    public required bool IsAtDailyBoundary { get; init; }

    /// <summary>
    /// True when the clock has crossed ANY shift boundary since the last
    /// heartbeat. The background service uses this to fire the shift
    /// boundary logic: NPC operator movements and traffic allocation events.
    /// </summary>
    public required bool IsAtShiftBoundary { get; init; }

    /// <summary>UTC snapshot timestamp.</summary>
    public required DateTime SnapshotUtc { get; init; }
}
