using System;

namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// Canonical string values for the <c>Direction</c> parameter.
/// <see cref="IsValid"/> performs a case-insensitive check.
/// </summary>
public static class ThrottleDirections
{
    /// <summary>Train is moving forward (IsForward = true).</summary>
    public const string Forward = "Forward";

    /// <summary>Train is moving in reverse (IsForward = false).</summary>
    public const string Reverse = "Reverse";

    /// <summary>Train is stopped (IsMoving = false).</summary>
    public const string Stopped = "Stopped";

    /// <summary>
    /// Legacy alias for <see cref="Stopped"/> accepted on input only.
    /// </summary>
    public const string Stop = "Stop";

    /// <summary>All valid user-facing input values, including deprecated aliases.</summary>
    public static readonly string[] ValidInputValues = { Forward, Reverse, Stop, Stopped };

    /// <summary>Authoritative stored values (aliases removed).</summary>
    public static readonly string[] StoredValues = { Forward, Reverse, Stopped };

    /// <summary>
    /// Returns <c>true</c> if <paramref name="direction"/> matches any accepted
    /// input value (case-insensitive). Deprecated alias "Stop" is accepted on input.
    /// </summary>
    public static bool IsValid(string? direction)
        => direction is not null &&
           Array.Exists(ValidInputValues,
               v => string.Equals(v, direction, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Normalizes a raw direction string to its canonical stored form.
    /// Accepts both "Stop" and "Stopped" as input; always returns the canonical
    /// value ("Forward", "Reverse", or "Stopped").
    ///
    /// Returns <c>null</c> if the input is not a valid direction.
    /// </summary>
    public static string? Normalize(string? direction)
    {
        // Null is rejected here before any comparison, so callers can pass unchecked input and
        // treat a null result as "invalid".
        if (direction is null) return null;

        // Handle the legacy alias first.
        if (direction.Equals(Stop, StringComparison.OrdinalIgnoreCase))
            return Stopped;

        // Map each remaining value case-insensitively to its canonical form.
        if (direction.Equals(Forward, StringComparison.OrdinalIgnoreCase)) return Forward;
        // Each match returns the constant rather than the input, so "forward" or "REVERSE" are
        // stored in canonical casing.
        if (direction.Equals(Reverse, StringComparison.OrdinalIgnoreCase)) return Reverse;
        // Reached only for non-alias input; "Stop" was already mapped above, so both spellings end
        // up as "Stopped".
        if (direction.Equals(Stopped, StringComparison.OrdinalIgnoreCase)) return Stopped;

        // Any other text, including an empty string, is not a direction.
        return null;
    }
}
