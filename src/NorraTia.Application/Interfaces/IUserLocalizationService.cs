namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for localizing date/time, units, and other preferences for the current user.
/// Converts UTC times stored in the database to user's preferred timezone and format.
/// </summary>
public interface IUserLocalizationService
{
    /// <summary>
    /// Formats a UTC date-time for display in the user's preferences (timezone, format).
    /// </summary>
    /// <param name="utcDateTime">Date/time in UTC as stored in database</param>
    /// <param name="includeTime">Whether to include time in the formatted output</param>
    /// <returns>Formatted string in user's locale (e.g., "1/15/2025 2:30 PM" or "15/01/2025 14:30")</returns>
    string FormatDateTime(DateTime utcDateTime, bool includeTime = true);

    /// <summary>
    /// Formats a nullable UTC date-time for display, returning default if null.
    /// </summary>
    string FormatDateTime(DateTime? utcDateTime, bool includeTime = true, string defaultValue = "—");

    /// <summary>
    /// Formats only the date portion (no time) for display.
    /// </summary>
    string FormatDate(DateTime utcDateTime);

    /// <summary>
    /// Formats only the date portion, returning default if null.
    /// </summary>
    string FormatDate(DateTime? utcDateTime, string defaultValue = "—");

    /// <summary>
    /// Formats only the time portion (no date) for display.
    /// </summary>
    string FormatTime(DateTime utcDateTime);

    /// <summary>
    /// Formats only the time portion, returning default if null.
    /// </summary>
    string FormatTime(DateTime? utcDateTime, string defaultValue = "—");

    /// <summary>
    /// Formats relative time (e.g., "2 hours ago", "Just now").
    /// </summary>
    string FormatRelativeTime(DateTime utcDateTime);

    /// <summary>
    /// Converts a UTC date-time to the current user's local timezone.
    /// </summary>
    DateTime ToLocalTime(DateTime utcDateTime);

    /// <summary>
    /// Converts a local date-time (in user's timezone) back to UTC for storage.
    /// </summary>
    DateTime ToUtcTime(DateTime localDateTime);

    /// <summary>
    /// Gets the current date/time in the user's local timezone.
    /// </summary>
    DateTime GetUserLocalNow();

    /// <summary>
    /// Formats a length measurement (inches to natural units: imperial or metric).
    /// </summary>
    string FormatLength(double valueInches, int precision = 1);

    /// <summary>
    /// Formats a weight measurement (ounces to natural units: imperial or metric).
    /// </summary>
    string FormatWeight(double valueOunces, int precision = 1);

    /// <summary>
    /// Gets whether the user prefers metric units.
    /// </summary>
    bool IsMetric { get; }

    /// <summary>
    /// Gets the user's configured timezone identifier.
    /// </summary>
    string TimeZoneId { get; }

    /// <summary>
    /// Gets the user's preferred date format.
    /// </summary>
    string DateFormat { get; }

    /// <summary>
    /// Gets whether the user is using 24-hour time format.
    /// </summary>
    bool Is24HourTime { get; }
}
