/*
 * Keeps one record per museum website, tracking whether scraping is allowed and how past scrape
 * runs went. Create fills in a fresh Guid, UNKNOWN website and robots statuses, and matching
 * timestamps. UpdateVerification records the outcome of a verification and when it happened, and
 * RecordScrapeAttempt counts each run. SuccessRate and NeedsVerification are computed on each read
 * from those counters and from LastVerifiedAt.
 */
using System;

namespace NorraTia.Domain.Entities;

public class MuseumScrapingAudit
{
    public Guid Id { get; set; }
    public string MuseumName { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string? RosterUrl { get; set; }
    public bool ScrapingAllowed { get; set; }
    public string? Notes { get; set; }
    public string? LegalJustification { get; set; }
    /// <summary>
    /// Priority and the two status fields are free-form strings with defaults only; no method
    /// restricts their values.
    /// </summary>
    public string Priority { get; set; } = "MEDIUM";
    public string WebsiteStatus { get; set; } = "UNKNOWN";
    public string? StructureNotes { get; set; }
    public string RobotsStatus { get; set; } = "UNKNOWN";
    public string? RobotsNotes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? LastVerifiedAt { get; set; }
    public string? LastVerifiedBy { get; set; }
    public string? VerificationMethod { get; set; }
    public Guid? MuseumId { get; set; }
    public DateTime? LastScrapedAt { get; set; }
    public bool? LastScrapeSuccess { get; set; }
    public string? LastScrapeError { get; set; }
    public int TotalScrapeAttempts { get; set; }
    public int SuccessfulScrapes { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // Factory method
    public static MuseumScrapingAudit Create(
        string museumName,
        string country,
        string baseUrl,
        string? rosterUrl = null,
        string priority = "MEDIUM",
        bool scrapingAllowed = false,
        string? notes = null)
    {
        return new MuseumScrapingAudit
        {
            Id = Guid.NewGuid(),
            MuseumName = museumName,
            Country = country,
            BaseUrl = baseUrl,
            RosterUrl = rosterUrl,
            Priority = priority,
            ScrapingAllowed = scrapingAllowed,
            Notes = notes,
            WebsiteStatus = "UNKNOWN",
            RobotsStatus = "UNKNOWN",
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The error is kept only on failure, and a success clears any earlier error. For example, two
    /// failures followed by one success give TotalScrapeAttempts 3, SuccessfulScrapes 1 and a null
    /// LastScrapeError.
    /// </summary>
    public void RecordScrapeAttempt(bool success, string? error = null)
    {
        LastScrapedAt = DateTime.UtcNow;
        LastScrapeSuccess = success;
        LastScrapeError = success ? null : error;
        TotalScrapeAttempts++;
        if (success) SuccessfulScrapes++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Statuses, permission and verifier details are always overwritten; Notes changes only when a
    /// non-null value is given.
    /// </summary>
    public void UpdateVerification(
        string websiteStatus,
        string robotsStatus,
        bool scrapingAllowed,
        string verifiedBy,
        string verificationMethod,
        string? notes = null)
    {
        WebsiteStatus = websiteStatus;
        RobotsStatus = robotsStatus;
        ScrapingAllowed = scrapingAllowed;
        LastVerifiedAt = DateTime.UtcNow;
        LastVerifiedBy = verifiedBy;
        VerificationMethod = verificationMethod;
        if (notes != null) Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The decimal cast keeps the fraction: 3 of 4 gives 75, where integer division would give 0.
    /// With zero attempts the result is 0 instead of dividing by zero.
    /// </summary>
    public decimal SuccessRate => TotalScrapeAttempts > 0
        ? (decimal)SuccessfulScrapes / TotalScrapeAttempts * 100
        : 0;

    /// <summary>
    /// A record never verified, or last verified more than 30 days before now, needs verification;
    /// one verified 29 days ago does not.
    /// </summary>
    public bool NeedsVerification =>
        LastVerifiedAt == null || LastVerifiedAt < DateTime.UtcNow.AddDays(-30);
}
