using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Creator Platform Link
/// Represents a social media platform profile linked to a creator account
/// </summary>
public class CreatorPlatformLink : BaseEntity
{
    // ========================================
    // CREATOR REFERENCE
    // ========================================
    
    public Guid CreatorAccountId { get; private set; }
    
    // ========================================
    // PLATFORM INFO
    // ========================================
    
    /// <summary>Social media platform</summary>
    public SocialPlatform Platform { get; private set; }
    
    /// <summary>Full URL to profile/channel</summary>
    public string PlatformUrl { get; private set; } = string.Empty;

    /// <summary>Username/handle on the platform (without @)</summary>
    public string? Handle { get; private set; }
    
    // ========================================
    // DECLARED METRICS (from creator)
    // ========================================
    
    /// <summary>Declared follower count (Instagram, TikTok, Facebook, Twitter, Pinterest)</summary>
    public int? FollowerCount { get; private set; }
    
    /// <summary>Declared subscriber count (YouTube)</summary>
    public int? SubscriberCount { get; private set; }
    
    /// <summary>Declared average views per post/video</summary>
    public int? AverageViews { get; private set; }
    
    /// <summary>Declared posting frequency</summary>
    public string? PostFrequency { get; private set; }
    
    // ========================================
    // VERIFICATION (Admin only)
    // ========================================
    
    /// <summary>Whether admin has verified this platform link</summary>
    public bool IsVerified { get; private set; }
    
    /// <summary>When the platform was verified</summary>
    public DateTime? VerifiedAt { get; private set; }
    
    // ========================================
    // CRAWLED METRICS (from web crawler)
    // ========================================
    
    /// <summary>Last crawl timestamp</summary>
    public DateTime? LastCrawledAt { get; private set; }
    
    /// <summary>Actual follower count from crawler (if available)</summary>
    public int? CrawledFollowerCount { get; private set; }
    
    /// <summary>JSON blob of crawled metadata (bio, verified, etc.)</summary>
    public string? CrawledMetadata { get; private set; }
    
    // ========================================
    // NAVIGATION PROPERTIES
    // ========================================
    
    public virtual CreatorAccount Creator { get; private set; } = null!;

    /// <summary>
    /// Only EF Core uses this constructor; Create enforces the URL and count rules.
    /// </summary>
    private CreatorPlatformLink() { } // Required by EF Core

    /// <summary>
    /// Create a new platform link
    /// </summary>
    public static CreatorPlatformLink Create(
        Guid creatorAccountId,
        SocialPlatform platform,
        string platformUrl,
        string? handle,
        int? followerCount,
        int? subscriberCount,
        int? averageViews,
        string? postFrequency)
    {
        if (creatorAccountId == Guid.Empty)
            throw new ArgumentException("Creator account ID is required", nameof(creatorAccountId));
        if (string.IsNullOrWhiteSpace(platformUrl))
            throw new ArgumentException("Platform URL is required", nameof(platformUrl));
        
        // Validate URL format
        if (!Uri.TryCreate(platformUrl, UriKind.Absolute, out _))
            throw new ArgumentException("Invalid URL format", nameof(platformUrl));
        
        // AverageViews is not range-checked, so negative values are stored as given.
        if (followerCount.HasValue && followerCount.Value < 0)
            throw new ArgumentException("Follower count cannot be negative", nameof(followerCount));
        
        if (subscriberCount.HasValue && subscriberCount.Value < 0)
            throw new ArgumentException("Subscriber count cannot be negative", nameof(subscriberCount));

        return new CreatorPlatformLink
        {
            CreatorAccountId = creatorAccountId,
            Platform = platform,
            PlatformUrl = platformUrl.Trim(),
            Handle = handle?.Trim().TrimStart('@'),
            FollowerCount = followerCount,
            SubscriberCount = subscriberCount,
            AverageViews = averageViews,
            PostFrequency = postFrequency,
            IsVerified = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Update declared metrics
    /// </summary>
    public void UpdateMetrics(
        int? followerCount,
        int? subscriberCount,
        int? averageViews,
        string? postFrequency)
    {
        // Unlike Create, no negative checks are applied here, and passing null clears a declared
        // value.
        FollowerCount = followerCount;
        SubscriberCount = subscriberCount;
        AverageViews = averageViews;
        PostFrequency = postFrequency;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Record crawl results
    /// </summary>
    public void RecordCrawlResults(int? crawledFollowerCount, string? metadata)
    {
        // A null follower count overwrites any earlier crawled value, and the crawl time still
        // refreshes.
        CrawledFollowerCount = crawledFollowerCount;
        CrawledMetadata = metadata;
        LastCrawledAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Mark platform as verified by admin
    /// </summary>
    public void MarkVerified()
    {
        IsVerified = true;
        VerifiedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Mark platform as unverified (admin revoke)
    /// </summary>
    public void MarkUnverified()
    {
        IsVerified = false;
        VerifiedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Update platform URL (requires re-verification)
    /// </summary>
    public void UpdateUrl(string newUrl)
    {
        if (string.IsNullOrWhiteSpace(newUrl))
            throw new ArgumentException("URL is required", nameof(newUrl));
        
        if (!Uri.TryCreate(newUrl, UriKind.Absolute, out _))
            throw new ArgumentException("Invalid URL format", nameof(newUrl));
        
        PlatformUrl = newUrl.Trim();
        // Any URL change, even to the same address, clears verification.
        IsVerified = false; // Requires re-verification
        VerifiedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get effective follower count (prefers crawled data if fresh)
    /// </summary>
    public int? GetBestFollowerCount()
    {
        // Prefer crawled data if available and recent (< 30 days)
        if (CrawledFollowerCount.HasValue && LastCrawledAt.HasValue)
        {
            // Crawled counts are preferred only while under 30 days old; at 30.0 days or more, or
            // if either field is null, declared counts are used.
            var daysSinceCrawl = (DateTime.UtcNow - LastCrawledAt.Value).TotalDays;
            if (daysSinceCrawl < 30)
                return CrawledFollowerCount;
        }
        
        // Fall back to declared counts
        return FollowerCount ?? SubscriberCount;
    }

    /// <summary>
    /// Platform display name
    /// </summary>
    public string GetPlatformDisplayName()
    {
        return Platform switch
        {
            SocialPlatform.YouTube => "YouTube",
            SocialPlatform.Instagram => "Instagram",
            SocialPlatform.TikTok => "TikTok",
            SocialPlatform.Facebook => "Facebook",
            SocialPlatform.Twitter => "X (Twitter)",
            SocialPlatform.Pinterest => "Pinterest",
            SocialPlatform.Website => "Website",
            SocialPlatform.Other => "Other",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Platform icon class (Font Awesome)
    /// </summary>
    public string GetPlatformIconClass()
    {
        return Platform switch
        {
            SocialPlatform.YouTube => "fab fa-youtube",
            SocialPlatform.Instagram => "fab fa-instagram",
            SocialPlatform.TikTok => "fab fa-tiktok",
            SocialPlatform.Facebook => "fab fa-facebook",
            SocialPlatform.Twitter => "fab fa-x-twitter",
            SocialPlatform.Pinterest => "fab fa-pinterest",
            SocialPlatform.Website => "fas fa-globe",
            SocialPlatform.Other => "fas fa-link",
            _ => "fas fa-link"
        };
    }

}
