using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Platform-curated historical railroad events for morning show content.
/// These events can be used to create themed morning shows (ScheduledMorningShow).
/// Shared across all organizations (not tenant-scoped).
/// </summary>
public class RailroadHistoricalEvent : BaseEntity
{
    /// <summary>
    /// Month-day in MM-DD format (e.g., "05-10" for Transcontinental Railroad Completion).
    /// </summary>
    public string MonthDay { get; private set; } = string.Empty;

    /// <summary>
    /// The year this event occurred historically.
    /// Used to calculate anniversary (e.g., 1869 event in 2025 = 156th anniversary).
    /// </summary>
    public int EventYear { get; private set; }

    /// <summary>
    /// Event title (e.g., "Transcontinental Railroad Completed", "First U.S. Train Robbery").
    /// </summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>
    /// Short description for quick reference (1-2 sentences).
    /// </summary>
    public string ShortDescription { get; private set; } = string.Empty;

    /// <summary>
    /// Detailed description suitable for TTS narration (2-3 paragraphs).
    /// </summary>
    public string DetailedDescription { get; private set; } = string.Empty;

    /// <summary>
    /// Event type (Completion, Opening, Accident, Innovation, Trial, Milestone, Discovery, Venture).
    /// </summary>
    public string? EventType { get; private set; }

    /// <summary>
    /// Railroad name if this event is railroad-related (e.g., "Burlington Northern").
    /// </summary>
    public string? RailroadName { get; private set; }

    /// <summary>
    /// Location of the event (City, State/Country).
    /// </summary>
    public string? Location { get; private set; }

    /// <summary>
    /// 2-letter ISO country code (US, CA, UK, etc.).
    /// Used for filtering events by region.
    /// </summary>
    public string? Country { get; private set; }

    /// <summary>
    /// Content rating for family-friendly filtering.
    /// G=All Ages, PG=Mild Content, PG-13=Strong Themes, M=Mature, R=Restricted.
    /// </summary>
    public string ContentRating { get; private set; } = "G";

    /// <summary>
    /// Content warnings for media library browsing.
    /// Comma-separated sensitive topics. Examples: "Fatalities,Physical Injury,Warfare"
    /// </summary>
    public string? ContentWarnings { get; private set; }

    /// <summary>
    /// Number of deaths reported in this event (null if no fatalities).
    /// </summary>
    public int? FatalityCount { get; private set; }

    /// <summary>
    /// Number of reported injuries in this event (null if none).
    /// </summary>
    public int? InjuryCount { get; private set; }

    /// <summary>
    /// SHA-256 hash of normalized canonical data (monthDay|year|title|railroad|location).
    /// Used as canonical identifier for deduplicating and merging similar events.
    /// </summary>
    public string ContentHash { get; private set; } = null!;

    /// <summary>
    /// Comma-separated keywords for searching (e.g., "Burlington, railway, 1878, accident").
    /// </summary>
    public string? Keywords { get; private set; }

    /// <summary>
    /// Comma-separated source URLs for AI enrichment (added during enrichment process).
    /// </summary>
    public string? SourceUrls { get; private set; }

    /// <summary>
    /// Wikipedia article URL if available.
    /// </summary>
    public string? SourceUrl { get; private set; }

    /// <summary>
    /// Attribution for where this event data came from.
    /// </summary>
    public string? SourceAttribution { get; private set; }

    /// <summary>
    /// Image URL for the event (if available).
    /// </summary>
    public string? ImageUrl { get; private set; }

    /// <summary>
    /// Event importance/priority (higher = more significant, 0-100).
    /// Used to rank events for selection in AI-curated shows.
    /// </summary>
    public int Priority { get; private set; }

    /// <summary>
    /// Whether this event is available for use.
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Last time this event was used in a morning show.
    /// </summary>
    public DateTime? LastUsedAt { get; private set; }

    /// <summary>
    /// Total number of times this event has been used across all shows.
    /// </summary>
    public int UseCount { get; private set; }

    /// <summary>
    /// Parameterless constructor kept private for EF Core; new events go through Create.
    /// </summary>
    private RailroadHistoricalEvent() { } // For EF Core

    /// <summary>
    /// Factory method to create a new historical railroad event.
    /// </summary>
    public static RailroadHistoricalEvent Create(
        string monthDay,
        int eventYear,
        string title,
        string shortDescription,
        string detailedDescription,
        int priority = 0,
        string? eventType = null,
        string? railroadName = null,
        string? location = null,
        string? country = null,
        string? keywords = null,
        string? sourceUrls = null,
        string? sourceUrl = null,
        string? sourceAttribution = null,
        string? imageUrl = null,
        string contentRating = "G",
        string? contentWarnings = null,
        int? fatalityCount = null,
        int? injuryCount = null)
    {
        if (string.IsNullOrWhiteSpace(monthDay))
            throw new ArgumentException("Month-Day is required", nameof(monthDay));

        // Only the shape NN-NN is checked here; values such as "13-45" still pass.
        if (!Regex.IsMatch(monthDay, @"^\d{2}-\d{2}$"))
            throw new ArgumentException("Month-Day must be in MM-DD format", nameof(monthDay));

        // The upper bound is the current UTC year, so the allowed range moves forward each year.
        if (eventYear < 1800 || eventYear > DateTime.UtcNow.Year)
            throw new ArgumentException($"Event year must be between 1800 and {DateTime.UtcNow.Year}", nameof(eventYear));

        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        if (string.IsNullOrWhiteSpace(shortDescription))
            throw new ArgumentException("Short description is required", nameof(shortDescription));

        if (string.IsNullOrWhiteSpace(detailedDescription))
            throw new ArgumentException("Detailed description is required", nameof(detailedDescription));

        // Null or empty country is allowed; any other value must be exactly 2 characters and is
        // stored upper-cased, so "us" becomes "US".
        if (!string.IsNullOrEmpty(country) && country.Length != 2)
            throw new ArgumentException("Country must be a 2-letter ISO code", nameof(country));

        // The match is exact and case-sensitive, so "pg" is rejected.
        if (!new[] { "G", "PG", "PG-13", "M", "R" }.Contains(contentRating))
            throw new ArgumentException("Content rating must be G, PG, PG-13, M, or R", nameof(contentRating));

        return new RailroadHistoricalEvent
        {
            MonthDay = monthDay,
            EventYear = eventYear,
            Title = title,
            ShortDescription = shortDescription,
            DetailedDescription = detailedDescription,
            Priority = priority,
            EventType = eventType,
            RailroadName = railroadName,
            Location = location,
            Country = country?.ToUpperInvariant(),
            ContentRating = contentRating,
            ContentWarnings = contentWarnings,
            FatalityCount = fatalityCount,
            InjuryCount = injuryCount,
            Keywords = keywords,
            SourceUrls = sourceUrls,
            SourceUrl = sourceUrl,
            SourceAttribution = sourceAttribution,
            ImageUrl = imageUrl,
            IsActive = true,
            UseCount = 0,
            CreatedAt = DateTime.UtcNow,
            ContentHash = ComputeContentHash(monthDay, eventYear, title, railroadName, location)
        };
    }

    /// <summary>
    /// Computes SHA-256 hash of normalized canonical event data.
    /// Canonical format: "monthDay|year|normalizedTitle|normalizedRailroad|normalizedLocation"
    /// </summary>
    public static string ComputeContentHash(string monthDay, int eventYear, string title, string? railroadName, string? location)
    {
        // Normalize to ensure matching events (case-insensitive, trimmed)
        var normalizedTitle = title.Trim().ToLowerInvariant();
        // Null railroad or location hashes the same as an empty or whitespace value, so events
        // differing only in that way collide deliberately.
        var normalizedRailroad = (railroadName ?? "").Trim().ToLowerInvariant();
        var normalizedLocation = (location ?? "").Trim().ToLowerInvariant();

        // The month-day is not normalised, so it must already be in canonical MM-DD form for
        // hashes to match.
        var canonical = $"{monthDay}|{eventYear}|{normalizedTitle}|{normalizedRailroad}|{normalizedLocation}";
        // The hash is hex-encoded in lower case, so results can be compared as plain strings
        // against stored ContentHash values.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Update event details (for manual corrections).
    /// </summary>
    public void UpdateDetails(
        string title,
        string shortDescription,
        string detailedDescription,
        string? eventType = null,
        string? railroadName = null,
        string? location = null,
        string? country = null,
        string? keywords = null,
        string? sourceUrls = null,
        string? sourceUrl = null,
        string? sourceAttribution = null,
        string? imageUrl = null)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        if (string.IsNullOrWhiteSpace(shortDescription))
            throw new ArgumentException("Short description is required", nameof(shortDescription));

        if (string.IsNullOrWhiteSpace(detailedDescription))
            throw new ArgumentException("Detailed description is required", nameof(detailedDescription));

        // The same country rule as Create; contentRating is not changed here and is set through
        // SetContentClassification.
        if (!string.IsNullOrEmpty(country) && country.Length != 2)
            throw new ArgumentException("Country must be a 2-letter ISO code", nameof(country));

        Title = title;
        ShortDescription = shortDescription;
        DetailedDescription = detailedDescription;
        EventType = eventType;
        RailroadName = railroadName;
        Location = location;
        Country = country?.ToUpperInvariant();
        Keywords = keywords;
        SourceUrls = sourceUrls;
        SourceUrl = sourceUrl;
        SourceAttribution = sourceAttribution;
        ImageUrl = imageUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update event priority (importance ranking).
    /// </summary>
    public void SetPriority(int priority)
    {
        // No range check is made here, so values outside 0-100 are stored as given.
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update content classification for family-friendly filtering.
    /// </summary>
    public void SetContentClassification(string rating, string? warnings = null, int? fatalityCount = null, int? injuryCount = null)
    {
        if (!new[] { "G", "PG", "PG-13", "M", "R" }.Contains(rating))
            throw new ArgumentException("Content rating must be G, PG, PG-13, M, or R", nameof(rating));

        // Warnings and counts are replaced together; passing null clears any earlier values.
        ContentRating = rating;
        ContentWarnings = warnings;
        FatalityCount = fatalityCount;
        InjuryCount = injuryCount;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record that this event was used in a show.
    /// </summary>
    public void RecordUsage()
    {
        // Both the count and LastUsedAt change on each call, so repeated calls for one show
        // inflate the count.
        UseCount++;
        LastUsedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Activate this event for use.
    /// </summary>
    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivate this event (inappropriate, inaccurate, or outdated).
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Calculate anniversary years (current year - event year).
    /// </summary>
    public int GetAnniversaryYears()
    {
        // Uses the calendar year only, ignoring MonthDay. Example: an 1869 event gives 156 in
        // 2025, even before its date has come round.
        return DateTime.UtcNow.Year - EventYear;
    }

    /// <summary>
    /// Check if this is a milestone anniversary (multiples of 10 or 25).
    /// </summary>
    public bool IsMilestoneAnniversary()
    {
        var years = GetAnniversaryYears();
        // Any multiple of 10 or 25 matches. Example: 150 and 175 are milestones, 156 is not.
        return years % 25 == 0 || years % 10 == 0;
    }

    /// <summary>
    /// Get formatted anniversary text (e.g., "156th anniversary").
    /// </summary>
    public string GetAnniversaryDisplayText()
    {
        var years = GetAnniversaryYears();
        // The 11/12/13 exclusions keep 111th, 112th and 113th rather than 111st. Example: 156
        // gives "156th", 121 gives "121st".
        var suffix = years switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ when years % 10 == 1 && years % 100 != 11 => "st",
            _ when years % 10 == 2 && years % 100 != 12 => "nd",
            _ when years % 10 == 3 && years % 100 != 13 => "rd",
            _ => "th"
        };

        return $"{years}{suffix} anniversary";
    }
}
