using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents an influencer or creator in the outreach pipeline.
/// </summary>
public class DppCollaborator : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Organization that owns this collaborator record
    /// </summary>
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Navigation property to the owning organization
    /// </summary>
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Full name of the creator or influencer
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Email address for direct outreach communication
    /// </summary>
    public string? Email { get; private set; }

    /// <summary>
    /// Creator classification: Influencer, ContentCreator, Reviewer, etc.
    /// </summary>
    public DppCollaboratorType Type { get; private set; }

    /// <summary>
    /// Current stage in the outreach pipeline: Identified, Contacted, Negotiating, Active, etc.
    /// </summary>
    public DppOutreachStatus Status { get; private set; } = DppOutreachStatus.Identified;

    // Platform info
    /// <summary>
    /// Primary social media platform where this creator is most active
    /// </summary>
    public string? Platform { get; private set; }

    /// <summary>
    /// Unique handle or username on the platform
    /// </summary>
    public string? PlatformHandle { get; private set; }

    /// <summary>
    /// Direct URL to the creator's profile on the platform
    /// </summary>
    public string? PlatformUrl { get; private set; }

    /// <summary>
    /// Current follower or subscriber count on the platform
    /// </summary>
    public int? FollowerCount { get; private set; }

    /// <summary>
    /// Percentage of followers who actively engage with content
    /// </summary>
    public decimal? EngagementRate { get; private set; }

    /// <summary>
    /// Content niche or industry focus area
    /// </summary>
    public string? Niche { get; private set; }

    /// <summary>
    /// Internal notes about partnership history or preferences
    /// </summary>
    public string? Notes { get; private set; }

    /// <summary>
    /// Additional contact methods stored as JSON
    /// </summary>
    public string? ContactJson { get; private set; } // Additional contact methods

    /// <summary>
    /// Timestamp of the most recent outreach communication attempt
    /// </summary>
    public DateTime? LastContactedAt { get; private set; }

    /// <summary>
    /// Timestamp of the most recent response received from creator
    /// </summary>
    public DateTime? LastRepliedAt { get; private set; }

    /// <summary>
    /// Total number of outreach emails sent to this creator
    /// </summary>
    public int EmailsSent { get; private set; }

    /// <summary>
    /// Number of times outreach emails were opened by the creator
    /// </summary>
    public int EmailsOpened { get; private set; }

    /// <summary>
    /// Number of tracking links clicked in outreach emails
    /// </summary>
    public int LinksClicked { get; private set; }

    /// <summary>
    /// Internal rating from 1 to 5 stars for this creator
    /// </summary>
    public int? Rating { get; private set; }

    /// <summary>
    /// Comma-separated tags for categorization and filtering purposes
    /// </summary>
    public string? Tags { get; private set; }

    // Navigation
    public virtual ICollection<DppOutreachActivity> Activities { get; private set; } = new List<DppOutreachActivity>();

    /// <summary>
    /// Public parameterless constructor for materialization; it skips the name check and the
    /// Identified default set in Create, so new records should go through Create.
    /// </summary>
    public DppCollaborator() { }

    /// <summary>
    /// Factory method to create and initialize a new collaborator
    /// </summary>
    public static DppCollaborator Create(
        Guid organizationId,
        string name,
        DppCollaboratorType type,
        string? email = null,
        string? platform = null)
    {
        // Whitespace-only names are rejected as well as null or empty, so a stored Name is never
        // blank after trimming.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Collaborator name is required", nameof(name));

        // Email is trimmed and lower-cased with the invariant culture so the same address always
        // compares equal regardless of input casing or locale.
        return new DppCollaborator
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Type = type,
            Email = email?.Trim().ToLowerInvariant(),
            Platform = platform,
            Status = DppOutreachStatus.Identified,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates contact information for the creator
    /// </summary>
    public void UpdateContactInfo(string? name = null, string? email = null, string? contactJson = null)
    {
        // Null or blank name leaves the current name unchanged, so Name can never be cleared
        // through this method.
        if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        // Unlike name, an empty string is applied here, so passing "" clears the email rather than
        // leaving it unchanged; null means "no change".
        if (email != null) Email = email.Trim().ToLowerInvariant();
        if (contactJson != null) ContactJson = contactJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates platform details and metrics for the creator profile
    /// </summary>
    public void UpdatePlatformInfo(string platform, string handle, string url, int? followerCount = null, decimal? engagementRate = null)
    {
        // Platform, handle and url are always overwritten, even with null, while the two metrics
        // below only change when a value is supplied.
        Platform = platform;
        PlatformHandle = handle;
        PlatformUrl = url;
        if (followerCount.HasValue) FollowerCount = followerCount;
        if (engagementRate.HasValue) EngagementRate = engagementRate;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the current pipeline status for this creator
    /// </summary>
    public void SetStatus(DppOutreachStatus status)
    {
        // Any status is accepted here, including moves backwards; the automatic transitions only
        // happen in RecordEmailSent and RecordReply.
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the content niche category for this creator
    /// </summary>
    public void SetNiche(string niche)
    {
        Niche = niche;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets internal notes for this creator
    /// </summary>
    public void SetNotes(string notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records that an outreach email was sent to this creator
    /// </summary>
    public void RecordEmailSent()
    {
        // EmailsSent is a plain int with no upper guard; each call adds exactly one.
        EmailsSent++;
        LastContactedAt = DateTime.UtcNow;
        // Only the first send moves Identified to Contacted; later sends, or sends in any other
        // stage, leave Status as it is.
        if (Status == DppOutreachStatus.Identified)
            Status = DppOutreachStatus.Contacted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records that a creator opened an outreach email
    /// </summary>
    public void RecordEmailOpened()
    {
        EmailsOpened++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records that a creator clicked a tracking link in outreach email
    /// </summary>
    public void RecordLinkClicked()
    {
        LinksClicked++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records that a creator replied to outreach communication
    /// </summary>
    public void RecordReply()
    {
        LastRepliedAt = DateTime.UtcNow;
        // Only Contacted advances to Responded; a reply recorded while Identified or in a later
        // stage keeps the current status.
        if (Status == DppOutreachStatus.Contacted)
            Status = DppOutreachStatus.Responded;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assigns a 1 to 5 rating to this creator
    /// </summary>
    public void SetRating(int rating)
    {
        // Range is inclusive: 1 and 5 are accepted, 0 and 6 throw and leave Rating and UpdatedAt
        // untouched.
        if (rating < 1 || rating > 5)
            throw new ArgumentException("Rating must be between 1 and 5", nameof(rating));
        Rating = rating;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assigns comma-separated tags to this creator
    /// </summary>
    public void SetTags(string tags)
    {
        Tags = tags;
        UpdatedAt = DateTime.UtcNow;
    }
}
