using NorraTia.Application.DTOs.Simulation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Centralized clock service for dual-mode operations: real-time service vs replay time compression.
/// Provides consistent time conversion between real hardware time and configurable replay compression.
/// </summary>
/// <remarks>
/// All temporal computations across departments must use this service to ensure consistent time handling.
/// In real-time mode, game time equals real time. In replay mode, game time runs at a configurable ratio.
/// 
/// Use <see cref="GetCurrentGameTime"/> for shift time calculations, maintenance intervals, and schedule adherence.
/// Use <see cref="GetCurrentShiftNumber"/> for shift-based event processing.
/// Use <see cref="RealToGameDuration"/> and <see cref="GameToRealDuration"/> for finite simulation duration.
/// </remarks>
public interface IOperationsClockService
{
    // ==================== Shift Time Operations ====================

    /// <summary>
    /// Gets the current shift number (0-2) based on current game time.
    /// </summary>
    /// <returns>Shift 0 (midnight-08:00), Shift 1 (08:00-16:00), or Shift 2 (16:00-midnight).</returns>
    int GetCurrentShiftNumber();

    /// <summary>
    /// Gets the shift number for a specific UTC time.
    /// </summary>
    /// <param name="utcTime">The UTC time to convert.</param>
    /// <returns>Shift number 0-2.</returns>
    int GetShiftNumber(DateTime utcTime);

    // ==================== Game Time Operations ====================

    /// <summary>
    /// Gets the current game time (0-24 hour cycle) based on clock ratio.
    /// In real-time mode, this equals wall clock time of day.
    /// In replay mode, this is compressed by the clock ratio.
    /// </summary>
    /// <returns>Current game time as TimeSpan.</returns>
    TimeSpan GetCurrentGameTime();

    /// <summary>
    /// Gets the game time for a specific UTC time.
    /// </summary>
    /// <param name="utcTime">The UTC time to convert.</param>
    /// <returns>Game time for the specified moment.</returns>
    TimeSpan GetGameTime(DateTime utcTime);

    /// <summary>
    /// Gets the start of the current shift in UTC.
    /// </summary>
    /// <returns>UTC time when current shift began.</returns>
    DateTime GetCurrentShiftStartUtc();

    /// <summary>
    /// Gets the end of the current shift in UTC.
    /// </summary>
    /// <returns>UTC time when current shift will end.</returns>
    DateTime GetCurrentShiftEndUtc();

    /// <summary>
    /// Gets the time remaining in the current shift.
    /// </summary>
    /// <returns>Real time remaining until shift end.</returns>
    TimeSpan GetTimeRemainingInShift();

    /// <summary>
    /// Gets the time remaining in the current shift as game time.
    /// </summary>
    /// <returns>Game time remaining until shift end.</returns>
    TimeSpan GetGameTimeRemainingInShift();

    /// <summary>
    /// Gets the named shift for the current game time.
    /// </summary>
    /// <returns>Shift name: "Early", "Morning", "Afternoon", or "Evening".</returns>
    string GetCurrentRailroadShiftName();

    /// <summary>
    /// Gets the named shift for a specific game time.
    /// </summary>
    /// <param name="gameTime">The game time to classify.</param>
    /// <returns>Shift name: "Early", "Morning", "Afternoon", or "Evening".</returns>
    string GetRailroadShiftName(TimeSpan gameTime);

    // ==================== State Operations ====================

    /// <summary>
    /// Gets the current operations clock state.
    /// </summary>
    /// <returns>Complete operations clock state including mode, ratio, and current game/real time.</returns>
    OperationsClockState GetClockState();

    /// <summary>
    /// Gets the operations clock state at a specific UTC time.
    /// </summary>
    /// <param name="utcTime">The UTC time to evaluate.</param>
    /// <returns>Operations clock state for the specified moment.</returns>
    OperationsClockState GetClockState(DateTime utcTime);

    /// <summary>
    /// Checks whether current time is at a daily boundary (shift rollover point).
    /// </summary>
    /// <param name="toleranceMinutes">Minutes of tolerance around boundary (default 5).</param>
    /// <returns>True if at daily shift rollover time.</returns>
    bool IsAtDailyBoundary(int toleranceMinutes = 5);

    /// <summary>
    /// Checks whether current time is at a shift boundary.
    /// </summary>
    /// <param name="toleranceMinutes">Minutes of tolerance around boundary (default 2).</param>
    /// <returns>True if at any shift within its boundary window.</returns>
    bool IsAtShiftBoundary(int toleranceMinutes = 2);

    /// <summary>
    /// Formats game time for display (HH:mm format in 24-hour time).
    /// </summary>
    /// <param name="gameTime">Game time to format.</param>
    /// <param name="use24Hour">Whether to use 24-hour format (default true).</param>
    /// <returns>Formatted time string (e.g., "15:30" or "3:30 PM").</returns>
    string FormatGameTime(TimeSpan gameTime, bool use24Hour = true);

    // ==================== Duration Conversion ====================

    /// <summary>
    /// Converts real-world duration to game time duration.
    /// </summary>
    /// <param name="realDuration">Duration in real-world time.</param>
    /// <returns>Equivalent duration in game time.</returns>
    TimeSpan RealToGameDuration(TimeSpan realDuration);

    /// <summary>
    /// Converts game time duration to real-world time duration.
    /// </summary>
    /// <param name="gameDuration">Duration in game time.</param>
    /// <returns>Equivalent duration in real-world time.</returns>
    TimeSpan GameToRealDuration(TimeSpan gameDuration);

    // ==================== Properties ====================

    /// <summary>
    /// Gets the configured clock ratio (replay compression factor).
    /// </summary>
    int ClockRatio { get; }
}
