/*
 * Models one organization's social post, which is the parent of its per-platform targets and
 * attached assets, and carries the text, scheduling, approval, calendar, recurrence and best-time
 * fields. Schedule or ApplyBestTime move the status from Draft to Scheduled. A post can pass
 * through PendingApproval to MarkApproved or MarkRejected, and it ends as Published or Failed.
 * None of the status methods check the current status, so any transition is accepted. Every
 * mutator stamps UpdatedAt in UTC. Hashtags, mentions and UTM parameters are stored as JSON text
 * that this class neither parses nor checks.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a social media post that can be published to multiple platforms
/// </summary>
public class DppSocialPost : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // Post content
    public string Title { get; private set; } = string.Empty;
    public string Content { get; private set; } = string.Empty;
    public DppPostType PostType { get; private set; } = DppPostType.TextOnly;

    // Scheduling
    public DppPostStatus Status { get; private set; } = DppPostStatus.Draft;
    public DateTime? ScheduledAt { get; private set; }
    public DateTime? PublishedAt { get; private set; }

    // Content Calendar
    public Guid? ContentCalendarId { get; private set; }
    public virtual DppContentCalendar? ContentCalendar { get; private set; }

    // Hashtags & Mentions
    public string? Hashtags { get; private set; } // JSON array stored as string
    public string? Mentions { get; private set; } // JSON array stored as string

    // URL tracking
    public string? LinkUrl { get; private set; }
    public string? UtmParameters { get; private set; } // JSON stored as string

    // Media
    public string? MediaAltText { get; private set; }

    // Location
    public string? Location { get; private set; }

    // Cross-posting to NorraTia feed
    public bool CrossPostToNorraTia { get; private set; }

    // Content tagging for calendar (content pillars)
    public Guid? ContentPillarId { get; private set; }
    public virtual DppContentPillar? ContentPillar { get; private set; }
    public string? CalendarColor { get; private set; }

    // Recurrence support
    public string? RecurrenceRule { get; private set; }
    public DateTime? RecurrenceEndDate { get; private set; }
    /// <summary>
    /// Only SetAsRecurringInstance sets this field. RecurrenceRule and RecurrenceEndDate are stored
    /// as given, and no recurrence is expanded in this class.
    /// </summary>
    public Guid? ParentPostId { get; private set; }
    public virtual DppSocialPost? ParentPost { get; private set; }

    // Bulk scheduling
    public bool IsBulkScheduled { get; private set; }
    public Guid? BulkScheduleJobId { get; private set; }

    // Optimal scheduling
    public decimal? BestTimeScore { get; private set; }
    public bool BestTimeApplied { get; private set; }

    // Navigation properties
    public virtual ICollection<DppSocialPostPlatform> Platforms { get; private set; } = new List<DppSocialPostPlatform>();
    public virtual ICollection<DppSocialPostAsset> Assets { get; private set; } = new List<DppSocialPostAsset>();

    // Parameterless constructor for EF Core
    public DppSocialPost() { }

    public static DppSocialPost Create(
        Guid organizationId,
        string title,
        string content,
        DppPostType postType)
    {
        // Only the title is validated, and a blank title throws before any entity is built. A null
        // content becomes an empty string.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Post title is required", nameof(title));

        return new DppSocialPost
        {
            OrganizationId = organizationId,
            Title = title.Trim(),
            Content = content ?? string.Empty,
            PostType = postType,
            Status = DppPostStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Partial update. A null or whitespace title keeps the old title. A null content keeps the old
    /// content, but an empty string clears it. A null post type keeps the old type. UpdatedAt is
    /// stamped even when nothing changes.
    /// </summary>
    public void UpdateContent(
        string? title = null,
        string? content = null,
        DppPostType? postType = null)
    {
        if (!string.IsNullOrWhiteSpace(title))
            Title = title.Trim();

        if (content != null)
            Content = content;

        if (postType.HasValue)
            PostType = postType.Value;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike UpdateContent, every argument is assigned directly, so passing only hashtags clears
    /// mentions, location and alt text.
    /// </summary>
    public void SetMetadata(
        string? hashtags = null,
        string? mentions = null,
        string? location = null,
        string? mediaAltText = null)
    {
        Hashtags = hashtags;
        Mentions = mentions;
        Location = location;
        MediaAltText = mediaAltText;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetLink(string? linkUrl, string? utmParametersJson = null)
    {
        LinkUrl = linkUrl;
        UtmParameters = utmParametersJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Schedule(DateTime scheduledAt)
    {
        // The check compares against DateTime.UtcNow, so scheduledAt is read as UTC. A time equal
        // to the current instant is rejected along with past ones.
        if (scheduledAt <= DateTime.UtcNow)
            throw new ArgumentException("Scheduled time must be in the future", nameof(scheduledAt));

        ScheduledAt = scheduledAt;
        Status = DppPostStatus.Scheduled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkPublished()
    {
        Status = DppPostStatus.Published;
        PublishedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkFailed()
    {
        Status = DppPostStatus.Failed;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears ScheduledAt, so a later MarkApproved sends the post to Draft rather than Scheduled.
    /// </summary>
    public void ReturnToDraft()
    {
        Status = DppPostStatus.Draft;
        ScheduledAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCrossPost(bool crossPost)
    {
        CrossPostToNorraTia = crossPost;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkToCalendar(Guid calendarId)
    {
        ContentCalendarId = calendarId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetContentPillar(Guid? pillarId, string? color = null)
    {
        ContentPillarId = pillarId;
        CalendarColor = color;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRecurrence(string? rrule, DateTime? endDate = null)
    {
        RecurrenceRule = rrule;
        RecurrenceEndDate = endDate;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkBulkScheduled(Guid jobId)
    {
        IsBulkScheduled = true;
        BulkScheduleJobId = jobId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike Schedule, this method makes no future-time check. It stores the recommended time and
    /// its score and marks the post Scheduled directly.
    /// </summary>
    public void ApplyBestTime(DateTime recommendedTime, decimal score)
    {
        ScheduledAt = recommendedTime;
        BestTimeScore = score;
        BestTimeApplied = true;
        Status = DppPostStatus.Scheduled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetAsRecurringInstance(Guid parentPostId)
    {
        ParentPostId = parentPostId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkPendingApproval()
    {
        Status = DppPostStatus.PendingApproval;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkApproved()
    {
        // Restores the status implied by the schedule: a post with a ScheduledAt goes back to
        // Scheduled, and one without goes to Draft.
        Status = ScheduledAt.HasValue ? DppPostStatus.Scheduled : DppPostStatus.Draft;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkRejected()
    {
        Status = DppPostStatus.Rejected;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Differs from ReturnToDraft by keeping ScheduledAt, so approving afterwards restores
    /// Scheduled.
    /// </summary>
    public void MarkDraft()
    {
        Status = DppPostStatus.Draft;
        UpdatedAt = DateTime.UtcNow;
    }
}
