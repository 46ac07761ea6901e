using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service interface for social media publishing and content management.
/// </summary>
public interface IDppSocialPublishingService
{
    /// <summary>
    /// Create a new social post.
    /// </summary>
    Task<DppSocialPost> CreateSocialPostAsync(
        CreateSocialPostDto request,
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get social posts for an organization.
    /// </summary>
    Task<(IEnumerable<DppSocialPost> Items, int TotalCount, ContentCalendarSummary Summary)> GetSocialPostsAsync(
        Guid organizationId,
        DateTime? startDate,
        DateTime? endDate,
        DppPlatform? platform,
        DppPostStatus? status,
        int skip,
        int take,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publish a scheduled post immediately.
    /// </summary>
    Task<DppPublishResult> PublishPostAsync(
        Guid organizationId,
        Guid postId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update a social post.
    /// </summary>
    Task<DppSocialPost?> UpdatePostAsync(
        Guid organizationId,
        Guid postId,
        UpdateSocialPostDto request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a social post.
    /// </summary>
    Task DeletePostAsync(
        Guid organizationId,
        Guid postId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cross-post to multiple platforms.
    /// </summary>
    Task<CrossPostGroup> CrossPostAsync(
        CreateCrossPostDto request,
        Guid userId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// DTO for creating a social post.
/// </summary>
public class CreateSocialPostDto
{
    /// <summary>
    /// Organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Target platform.
    /// </summary>
    public DppPlatform Platform { get; set; }

    /// <summary>
    /// Content/caption text.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Type of post.
    /// </summary>
    public DppPostType PostType { get; set; }

    /// <summary>
    /// Post title (for videos).
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Asset IDs to attach (images, videos).
    /// </summary>
    public List<Guid>? AssetIds { get; set; }

    /// <summary>
    /// Scheduled publish time (UTC).
    /// </summary>
    public DateTime? ScheduledAt { get; set; }

    /// <summary>
    /// Hashtags to append.
    /// </summary>
    public string? Hashtags { get; set; }

    /// <summary>
    /// Link URL to include.
    /// </summary>
    public string? LinkUrl { get; set; }

    /// <summary>
    /// Recurrence rule (cron-style).
    /// </summary>
    public string? RecurrenceRule { get; set; }

    /// <summary>
    /// When to stop recurring.
    /// </summary>
    public DateTime? RecurrenceEndDate { get; set; }
}

/// <summary>
/// DTO for updating a social post.
/// </summary>
public class UpdateSocialPostDto
{
    /// <summary>
    /// Updated content/caption text.
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// Updated title (for videos).
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Updated asset IDs.
    /// </summary>
    public List<Guid>? AssetIds { get; set; }

    /// <summary>
    /// Updated hashtags.
    /// </summary>
    public string? Hashtags { get; set; }

    /// <summary>
    /// Updated link URL.
    /// </summary>
    public string? LinkUrl { get; set; }
}

/// <summary>
/// DTO for cross-posting.
/// </summary>
public class CreateCrossPostDto
{
    /// <summary>
    /// Organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Content to post.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Type of post.
    /// </summary>
    public DppPostType PostType { get; set; }

    /// <summary>
    /// Post title (for videos).
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Target platforms.
    /// </summary>
    public List<DppPlatform> Platforms { get; set; } = new();

    /// <summary>
    /// Asset IDs to attach.
    /// </summary>
    public List<Guid>? AssetIds { get; set; }

    /// <summary>
    /// Scheduled publish time.
    /// </summary>
    public DateTime? ScheduledAt { get; set; }

    /// <summary>
    /// Adapt content for each platform (resize, adjust caption length, etc.)
    /// </summary>
    public bool AdaptForPlatform { get; set; } = true;
}

/// <summary>
/// Content calendar entry.
/// </summary>
public class ContentCalendarEntry
{
    /// <summary>
    /// Post ID.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Target platform.
    /// </summary>
    public DppPlatform Platform { get; set; }

    /// <summary>
    /// Post type.
    /// </summary>
    public DppPostType PostType { get; set; }

    /// <summary>
    /// Scheduled time.
    /// </summary>
    public DateTime ScheduledAt { get; set; }

    /// <summary>
    /// Current status.
    /// </summary>
    public DppPostStatus Status { get; set; }

    /// <summary>
    /// Content preview.
    /// </summary>
    public string ContentPreview { get; set; } = string.Empty;

    /// <summary>
    /// Thumbnail URL if video/image.
    /// </summary>
    public string? ThumbnailUrl { get; set; }
}

/// <summary>
/// Date range for content calendar queries.
/// </summary>
public class DateRange
{
    /// <summary>
    /// Start date (inclusive).
    /// </summary>
    public DateTime Start { get; set; }

    /// <summary>
    /// End date (inclusive).
    /// </summary>
    public DateTime End { get; set; }

    /// <summary>
    /// Initializes a new DateRange.
    /// </summary>
    public DateRange() { }

    /// <summary>
    /// Initializes a new DateRange with start and end dates.
    /// </summary>
    public DateRange(DateTime start, DateTime end)
    {
        // No check that start precedes end, so an inverted range is accepted as given.
        Start = start;
        End = end;
    }

    /// <summary>
    /// Get dates for current week.
    /// </summary>
    public static DateRange ThisWeek()
    {
        // Week starts on Sunday because DayOfWeek counts Sunday as zero; on a Wednesday the
        // subtraction is three days, so the range runs from the previous Sunday at midnight UTC.
        var today = DateTime.UtcNow.Date;
        // Casting DayOfWeek to int gives 0 to 6, so start never lands after today and is always
        // the most recent Sunday.
        var start = today.AddDays(-(int)today.DayOfWeek);
        // End is the following Sunday at midnight, seven days later, so a caller treating End as
        // inclusive takes in one extra day; an exclusive upper bound covers exactly one week.
        return new DateRange(start, start.AddDays(7));
    }

    /// <summary>
    /// Get dates for current month.
    /// </summary>
    public static DateRange ThisMonth()
    {
        // Dates are truncated to midnight UTC, so ranges line up with calendar days in UTC rather
        // than the caller's local zone.
        var today = DateTime.UtcNow.Date;
        // The new DateTime has Kind Unspecified, unlike the UTC value it came from; comparisons
        // ignore Kind, but serialization may show it differently.
        var start = new DateTime(today.Year, today.Month, 1);
        // AddMonths(1) from the first of the month gives the first of the next month, for example
        // 1 Feb to 1 Mar, so month length needs no special handling.
        return new DateRange(start, start.AddMonths(1));
    }

    /// <summary>
    /// Get dates for last 30 days.
    /// </summary>
    public static DateRange Last30Days()
    {
        // Shifting to tomorrow's midnight lets the range take in all of today when End is used as
        // an exclusive bound.
        var today = DateTime.UtcNow.Date.AddDays(1);
        // Thirty days back from tomorrow gives 29 whole past days plus today; for a request on 31
        // Mar it runs from 2 Mar to 1 Apr.
        return new DateRange(today.AddDays(-30), today);
    }
}
