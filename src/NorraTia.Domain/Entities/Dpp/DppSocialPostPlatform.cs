/*
 * Tracks one social post on one platform connection: an optional content override, JSON settings,
 * the per-platform publication status, and engagement counters refreshed from the platform. Create
 * starts each row as Draft. The row then moves to Published or Failed independently of the parent
 * post's own status, so a post sent to several platforms can succeed on some and fail on others.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Tracks a social post's publication status and results on a specific platform
/// </summary>
public class DppSocialPostPlatform : BaseEntity
{
    public Guid SocialPostId { get; private set; }
    public virtual DppSocialPost SocialPost { get; private set; } = null!;

    public Guid ConnectionId { get; private set; }
    public virtual DppPlatformConnection Connection { get; private set; } = null!;

    /// <summary>
    /// Stored here rather than read from the connection. Create takes it as a separate argument
    /// next to the connection id.
    /// </summary>
    public DppPlatform Platform { get; private set; }

    // External post ID after successful publishing
    public string? ExternalPostId { get; private set; }
    public string? PostUrl { get; private set; }

    // Platform-specific content (override main content if needed)
    public string? ContentOverride { get; private set; }

    // Platform-specific settings (JSON)
    public string? PlatformSettings { get; private set; }

    // Publication status
    public DppPostStatus Status { get; private set; } = DppPostStatus.Draft;
    public string? ErrorMessage { get; private set; }
    public DateTime? PublishedAt { get; private set; }

    // Engagement metrics (updated periodically)
    public int Likes { get; private set; }
    public int Comments { get; private set; }
    public int Shares { get; private set; }
    public int Views { get; private set; }

    // Analytics metrics
    public int Reach { get; private set; }
    public int Impressions { get; private set; }
    public int Clicks { get; private set; }
    public int Saves { get; private set; }

    public DateTime? LastSyncAt { get; private set; }

    // Parameterless constructor for EF Core
    public DppSocialPostPlatform() { }

    public static DppSocialPostPlatform Create(
        Guid socialPostId,
        Guid connectionId,
        DppPlatform platform)
    {
        return new DppSocialPostPlatform
        {
            SocialPostId = socialPostId,
            ConnectionId = connectionId,
            Platform = platform,
            Status = DppPostStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetContentOverride(string content)
    {
        ContentOverride = content;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPlatformSettings(string settingsJson)
    {
        PlatformSettings = settingsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears any earlier error, so a retry that succeeds leaves no stale message. PostUrl is
    /// overwritten even when null is passed.
    /// </summary>
    public void MarkPublished(string externalPostId, string? postUrl = null)
    {
        ExternalPostId = externalPostId;
        PostUrl = postUrl;
        Status = DppPostStatus.Published;
        PublishedAt = DateTime.UtcNow;
        ErrorMessage = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Keeps ExternalPostId and PublishedAt from any earlier success.
    /// </summary>
    public void MarkFailed(string errorMessage)
    {
        Status = DppPostStatus.Failed;
        ErrorMessage = errorMessage;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces all eight counters with absolute values rather than adding to them. Counters the
    /// caller leaves out are reset to 0: calling with only likes, comments and shares zeroes views,
    /// reach, impressions, clicks and saves.
    /// </summary>
    public void UpdateEngagement(int likes, int comments, int shares, int views = 0,
        int reach = 0, int impressions = 0, int clicks = 0, int saves = 0)
    {
        Likes = likes;
        Comments = comments;
        Shares = shares;
        Views = views;
        Reach = reach;
        Impressions = impressions;
        Clicks = clicks;
        Saves = saves;
        LastSyncAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
