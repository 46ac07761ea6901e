using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Users;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Auth;

/// <summary>
/// Implementation of user localization service that caches user preferences
/// and provides timezone conversion and formatting utilities.
/// </summary>
public class UserLocalizationService : IUserLocalizationService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<UserLocalizationService> _logger;

    private bool _initialized;
    /// <summary>
    /// Stays null until initialization; the conversion methods then return input unchanged.
    /// </summary>
    private TimeZoneInfo? _userTimeZone;
    private string _timeZoneId = "America/Chicago";
    private string _dateFormat = "MM/dd/yyyy";
    private string _timeFormat = "12h";
    private string _measurementSystem = "Imperial";

    public UserLocalizationService(
        IHttpContextAccessor httpContextAccessor,
        IDispatcher dispatcher,
        ILogger<UserLocalizationService> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>
    /// The user's preferred timezone ID.
    /// </summary>
    public string TimeZoneId => EnsureInitialized() ? _timeZoneId : "America/Chicago";

    /// <summary>
    /// The user's preferred date format.
    /// </summary>
    public string DateFormat => EnsureInitialized() ? _dateFormat : "MM/dd/yyyy";

    /// <summary>
    /// Whether to display time in 24-hour format.
    /// </summary>
    public bool Is24HourTime => EnsureInitialized() && _timeFormat == "24h";

    /// <summary>
    /// Whether measurements should be in metric units.
    /// </summary>
    public bool IsMetric => EnsureInitialized() && _measurementSystem == "Metric";

    /// <summary>
    /// Formats a UTC DateTime according to user preferences.
    /// </summary>
    public string FormatDateTime(DateTime utcDateTime, bool includeTime = true)
    {
        var localTime = ToLocalTime(utcDateTime);
        var datePart = GetDatePattern();
        var timePart = GetTimePattern();

        return includeTime
            ? $"{localTime.ToString(datePart)} {localTime.ToString(timePart)}"
            : localTime.ToString(datePart);
    }

    /// <summary>
    /// Formats a nullable UTC DateTime with a default value if null.
    /// </summary>
    public string FormatDateTime(DateTime? utcDateTime, bool includeTime = true, string defaultValue = "—")
    {
        return utcDateTime.HasValue
            ? FormatDateTime(utcDateTime.Value, includeTime)
            : defaultValue;
    }

    /// <summary>
    /// Formats just the date portion according to user preferences.
    /// </summary>
    public string FormatDate(DateTime utcDateTime)
    {
        var localTime = ToLocalTime(utcDateTime);
        return localTime.ToString(GetDatePattern());
    }

    /// <summary>
    /// Formats just the date portion with a default value if null.
    /// </summary>
    public string FormatDate(DateTime? utcDateTime, string defaultValue = "—")
    {
        return utcDateTime.HasValue
            ? FormatDate(utcDateTime.Value)
            : defaultValue;
    }

    /// <summary>
    /// Formats just the time portion according to user preferences.
    /// </summary>
    public string FormatTime(DateTime utcDateTime)
    {
        var localTime = ToLocalTime(utcDateTime);
        return localTime.ToString(GetTimePattern());
    }

    /// <summary>
    /// Formats just the time portion with a default value if null.
    /// </summary>
    public string FormatTime(DateTime? utcDateTime, string defaultValue = "—")
    {
        return utcDateTime.HasValue
            ? FormatTime(utcDateTime.Value)
            : defaultValue;
    }

    /// <summary>
    /// Formats a UTC DateTime as a relative time (e.g., "2h ago", "yesterday").
    /// </summary>
    public string FormatRelativeTime(DateTime utcDateTime)
    {
        // Negative difference means a future time, shown as "in Ns/m/h/d"; truncation makes 90
        // seconds read as "in 1m".
        var now = DateTime.UtcNow;
        var diff = now - utcDateTime;

        if (diff.TotalSeconds < 0)
        {
            var future = utcDateTime - now;
            return future.TotalSeconds < 60 ? $"in {(int)future.TotalSeconds}s"
                : future.TotalMinutes < 60 ? $"in {(int)future.TotalMinutes}m"
                : future.TotalHours < 24 ? $"in {(int)future.TotalHours}h"
                : $"in {(int)future.TotalDays}d";
        }

        // Past times: under a minute is "just now", up to six days uses whole units (e.g. 25 hours
        // gives "1d ago"), then the full date.
        return diff.TotalSeconds < 60 ? "just now"
            : diff.TotalMinutes < 60 ? $"{(int)diff.TotalMinutes}m ago"
            : diff.TotalHours < 24 ? $"{(int)diff.TotalHours}h ago"
            : diff.TotalDays < 7 ? $"{(int)diff.TotalDays}d ago"
            : FormatDate(utcDateTime);
    }

    /// <summary>
    /// Converts a UTC DateTime to the user's local timezone.
    /// </summary>
    public DateTime ToLocalTime(DateTime utcDateTime)
    {
        EnsureInitialized();

        if (_userTimeZone == null)
            return utcDateTime;

        // Ensure the DateTime is marked as UTC
        var utc = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, _userTimeZone);
    }

    /// <summary>
    /// Converts a local DateTime to UTC.
    /// </summary>
    public DateTime ToUtcTime(DateTime localDateTime)
    {
        EnsureInitialized();

        if (_userTimeZone == null)
            return localDateTime;

        // Throws if the value has Local kind and the zone is not the local one, or if the time is
        // invalid in the zone (skipped by a daylight-saving change).
        return TimeZoneInfo.ConvertTimeToUtc(localDateTime, _userTimeZone);
    }

    /// <summary>
    /// Gets the current time in the user's local timezone.
    /// </summary>
    public DateTime GetUserLocalNow()
    {
        return ToLocalTime(DateTime.UtcNow);
    }

    /// <summary>
    /// Formats a length value according to measurement system preference.
    /// </summary>
    public string FormatLength(double valueInches, int precision = 1)
    {
        if (IsMetric)
        {
            // 2.54 cm per inch: 10 in with precision 1 gives "25.4 cm".
            var cm = valueInches * 2.54;
            return $"{Math.Round(cm, precision)} cm";
        }

        return $"{Math.Round(valueInches, precision)} in";
    }

    /// <summary>
    /// Formats a weight value according to measurement system preference.
    /// </summary>
    public string FormatWeight(double valueOunces, int precision = 1)
    {
        if (IsMetric)
        {
            // 28.3495 g per ounce: 2 oz with precision 1 gives "56.7 g".
            var grams = valueOunces * 28.3495;
            return $"{Math.Round(grams, precision)} g";
        }

        return $"{Math.Round(valueOunces, precision)} oz";
    }

    private bool EnsureInitialized()
    {
        // Runs at most once per instance; every path, failure included, sets _initialized so no
        // repeated query happens.
        if (_initialized) return true;

        try
        {
            var userId = GetCurrentUserId();
            if (userId == null)
            {
                _logger.LogDebug("No authenticated user, using default preferences");
                // Unauthenticated callers get fixed defaults and are marked initialized, so a
                // later sign-in on the same instance does not reload preferences.
                InitializeDefaults();
                return true;
            }

            // Blocks synchronously on the async query because the property getters cannot await.
            var preferences = _dispatcher.QueryAsync(
                new GetUserPreferencesQuery { UserId = userId.Value },
                CancellationToken.None).GetAwaiter().GetResult();

            // Stored as given; an unknown date format falls back in GetDatePattern and an unknown
            // time or measurement value counts as 12-hour or imperial.
            _timeZoneId = preferences.TimeZone;
            _dateFormat = preferences.DateFormat;
            _timeFormat = preferences.TimeFormat;
            _measurementSystem = preferences.MeasurementSystem;

            // Find the timezone
            _userTimeZone = GetTimeZoneInfo(_timeZoneId);

            _initialized = true;
            _logger.LogDebug(
                "Loaded user preferences: TimeZone={TimeZone}, DateFormat={DateFormat}, MeasurementSystem={MeasurementSystem}",
                _timeZoneId, _dateFormat, _measurementSystem);

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including an unknown user or query error, resets every field to
            // defaults instead of keeping partial values.
            _logger.LogWarning(ex, "Failed to load user preferences, using defaults");
            InitializeDefaults();
            return true;
        }
    }

    private void InitializeDefaults()
    {
        _timeZoneId = "America/Chicago";
        _dateFormat = "MM/dd/yyyy";
        _timeFormat = "12h";
        _measurementSystem = "Imperial";
        _userTimeZone = GetTimeZoneInfo(_timeZoneId);
        _initialized = true;
    }

    private Guid? GetCurrentUserId()
    {
        var principal = _httpContextAccessor.HttpContext?.User;
        if (principal?.Identity?.IsAuthenticated != true)
            return null;

        var userIdClaim = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(userIdClaim) || !Guid.TryParse(userIdClaim, out var userId))
            return null;

        return userId;
    }

    private TimeZoneInfo GetTimeZoneInfo(string ianaTimeZoneId)
    {
        try
        {
            // Users should prefer IANA timezone IDs. Convert to a platform TimeZoneInfo.
            return TimeZoneConverter.TZConvert.GetTimeZoneInfo(ianaTimeZoneId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get timezone for {TimeZoneId}, falling back to UTC", ianaTimeZoneId);
            // An unrecognized id falls back to UTC, not to the Chicago default, so times then show
            // in UTC.
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// Only listed formats pass through; anything else, including null, becomes "MM/dd/yyyy".
    /// </summary>
    private string GetDatePattern() => _dateFormat switch
    {
        "dd/MM/yyyy" => "dd/MM/yyyy",
        "yyyy-MM-dd" => "yyyy-MM-dd",
        "dd.MM.yyyy" => "dd.MM.yyyy",
        "MM-dd-yyyy" => "MM-dd-yyyy",
        _ => "MM/dd/yyyy"
    };

    /// <summary>
    /// "h:mm tt" gives e.g. "3:05 PM"; the AM/PM designator follows the current culture.
    /// </summary>
    private string GetTimePattern() => Is24HourTime ? "HH:mm" : "h:mm tt";
}
