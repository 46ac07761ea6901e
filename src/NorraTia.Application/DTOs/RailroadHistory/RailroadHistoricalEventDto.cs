/*
 * Carries a historical railroad event to clients, along with a few computed display properties.
 * DisplayDate combines MonthDay and EventYear into a readable date and falls back to simpler text
 * when MonthDay is malformed. HasContentWarnings and CountryDisplayName derive a flag and a name
 * from the moderation and metadata fields; every other member is plain settable data.
 */
namespace NorraTia.Application.DTOs.RailroadHistory;

/// <summary>
/// DTO for returning historical event data to clients
/// </summary>
public class RailroadHistoricalEventDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string MonthDay { get; set; } = string.Empty; // "08-12"
    public int EventYear { get; set; }
    public string? EventType { get; set; }

    // Display
    public string Title { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string DetailedDescription { get; set; } = string.Empty;

    // Metadata
    public string? RailroadName { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// CountryDisplayName maps 21 exact two-letter codes to full names. The match is
    /// case-sensitive, so "us" is returned unchanged, any unmapped code passes through as-is, and
    /// null becomes "Unknown".
    /// </summary>
    public string? Country { get; set; }
    public string? Keywords { get; set; }

    // Sources
    public string? SourceUrls { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourceAttribution { get; set; }

    // Media
    public string? ImageUrl { get; set; }

    // Distribution
    public bool IsActive { get; set; }
    public int Priority { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public int UseCount { get; set; }

    // Anniversary Details
    public int AnniversaryYears { get; set; }
    public string AnniversaryDisplayText { get; set; } = string.Empty;
    public bool IsMilestoneAnniversary { get; set; }

    // Content Moderation
    public string ContentRating { get; set; } = "G";
    public string? ContentWarnings { get; set; }
    /// <summary>
    /// Only a positive value here turns HasContentWarnings on. InjuryCount plays no part in that
    /// flag.
    /// </summary>
    public int? FatalityCount { get; set; }
    public int? InjuryCount { get; set; }

    // Audit Trail
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Formatted date for display (e.g., "August 12, 1831")
    /// </summary>
    public string DisplayDate
    {
        get
        {
            // A MonthDay that is empty or not exactly five characters long yields only the year.
            // For example, "8-12" with year 1831 returns "1831".
            if (string.IsNullOrEmpty(MonthDay) || MonthDay.Length != 5)
                return EventYear.ToString();

            var parts = MonthDay.Split('-');
            // If either part is not an integer, for example "ab-12", the result is the bare year.
            if (parts.Length != 2
                || !int.TryParse(parts[0], out var month)
                || !int.TryParse(parts[1], out var day))
                return EventYear.ToString();

            try
            {
                // The constructor throws for impossible values, such as "02-30", "1-123" (which
                // splits into 1 and 123) or an EventYear outside 1–9999. The catch then returns,
                // for example, "02-30, 1850".
                var date = new DateTime(EventYear, month, day);
                // The month name comes from the current culture, so the text differs between
                // locales.
                return date.ToString("MMMM d, yyyy");
            }
            catch
            {
                return $"{MonthDay}, {EventYear}";
            }
        }
    }

    /// <summary>
    /// Checks if the event has any content warnings
    /// </summary>
    public bool HasContentWarnings =>
        !string.IsNullOrEmpty(ContentWarnings) ||
        (FatalityCount.HasValue && FatalityCount.Value > 0);

    /// <summary>
    /// Gets the country display name
    /// </summary>
    public string CountryDisplayName =>
        Country switch
        {
            "US" => "United States",
            "CA" => "Canada",
            "GB" => "United Kingdom",
            "DE" => "Germany",
            "FR" => "France",
            "JP" => "Japan",
            "AU" => "Australia",
            "IN" => "India",
            "CN" => "China",
            "RU" => "Russia",
            "MX" => "Mexico",
            "BR" => "Brazil",
            "IT" => "Italy",
            "ES" => "Spain",
            "CH" => "Switzerland",
            "AT" => "Austria",
            "NL" => "Netherlands",
            "BE" => "Belgium",
            "SE" => "Sweden",
            "NO" => "Norway",
            "ZA" => "South Africa",
            _ => Country ?? "Unknown"
        };
}
