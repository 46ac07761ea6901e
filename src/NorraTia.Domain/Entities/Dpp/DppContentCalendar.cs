using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Content calendar entry for planning and tracking scheduled posts
/// </summary>
public class DppContentCalendar : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Title { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public DateTime PlannedDate { get; private set; }
    public TimeSpan? PlannedTime { get; private set; }

    /// <summary>
    /// Category for organizing (e.g., "Product Launch", "Educational", "Promotional")
    /// </summary>
    public string? Category { get; private set; }

    /// <summary>
    /// Color for calendar display (hex)
    /// </summary>
    public string? Color { get; private set; }

    /// <summary>
    /// Whether this is a recurring item
    /// </summary>
    public bool IsRecurring { get; private set; }

    /// <summary>
    /// JSON: Recurrence pattern (daily, weekly, monthly)
    /// </summary>
    public string? RecurrencePattern { get; private set; }

    /// <summary>
    /// Status of planned content
    /// </summary>
    public string Status { get; private set; } = "planned";

    /// <summary>
    /// Link to generated social post
    /// </summary>
    public Guid? SocialPostId { get; private set; }
    public virtual DppSocialPost? SocialPost { get; private set; }

    /// <summary>
    /// Link to campaign
    /// </summary>
    public Guid? CampaignId { get; private set; }
    public virtual DppCampaign? Campaign { get; private set; }

    /// <summary>
    /// Target platforms for this content
    /// </summary>
    public string? TargetPlatforms { get; private set; }

    /// <summary>
    /// Assigned team member
    /// </summary>
    public string? AssignedTo { get; private set; }

    public DppContentCalendar() { }

    public static DppContentCalendar Create(
        Guid organizationId,
        string title,
        DateTime plannedDate,
        string? category = null)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        // Only the date part of plannedDate is kept; the time of day is dropped, and PlannedTime
        // starts null.
        return new DppContentCalendar
        {
            OrganizationId = organizationId,
            Title = title.Trim(),
            PlannedDate = plannedDate.Date,
            Category = category,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Update calendar entry with title, description, category, or color
    /// </summary>
    public void Update(
        string? title = null,
        string? description = null,
        string? category = null,
        string? color = null)
    {
        if (!string.IsNullOrWhiteSpace(title)) Title = title.Trim();
        if (description != null) Description = description;
        if (category != null) Category = category;
        if (color != null) Color = color;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// PlannedTime is always replaced, so omitting newTime clears any previously set time.
    /// </summary>
    public void Reschedule(DateTime newDate, TimeSpan? newTime = null)
    {
        PlannedDate = newDate.Date;
        PlannedTime = newTime;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRecurrence(string recurrencePatternJson)
    {
        // IsRecurring follows the pattern: null or empty turns recurrence off while still storing
        // that value.
        IsRecurring = !string.IsNullOrEmpty(recurrencePatternJson);
        RecurrencePattern = recurrencePatternJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Free-form string; no check against the "planned", "content-ready" or "cancelled" values used
    /// elsewhere in this class.
    /// </summary>
    public void SetStatus(string status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Linking a post forces Status to "content-ready" regardless of its current value, including
    /// "cancelled".
    /// </summary>
    public void LinkToSocialPost(Guid socialPostId)
    {
        SocialPostId = socialPostId;
        Status = "content-ready";
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkToCampaign(Guid campaignId)
    {
        CampaignId = campaignId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTargetPlatforms(string platforms)
    {
        TargetPlatforms = platforms;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AssignTo(string assignee)
    {
        AssignedTo = assignee;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the status changes; links to the post and campaign are kept.
    /// </summary>
    public void Cancel()
    {
        Status = "cancelled";
        UpdatedAt = DateTime.UtcNow;
    }
}
