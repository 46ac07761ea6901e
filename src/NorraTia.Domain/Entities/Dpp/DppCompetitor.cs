/*
 * Stores per-organization competitors, each competitor's social media accounts, and point-in-time
 * metric snapshots for those accounts. The three entities form a chain: a competitor owns its
 * accounts through Accounts, an account points back by CompetitorId and owns its snapshots, and a
 * snapshot points to its account by CompetitorAccountId. The factories reject blank names or
 * handles and stamp CreatedAt. Each mutator stamps UpdatedAt. Competitor.Update keeps any field
 * passed as null. The account and metrics setters overwrite every field they take, nulls included.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Competitor tracked for competitive analysis
/// </summary>
public class DppCompetitor : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Unlike the other members, this has a public setter, so code outside the class can assign the
    /// tenant. Create fills it from its organizationId argument.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Website { get; private set; }
    public string? LogoUrl { get; private set; }
    public string? Notes { get; private set; }
    /// <summary>
    /// New competitors start active. Deactivate and Activate only flip this flag and leave the
    /// Accounts collection and each account's own IsActive untouched.
    /// </summary>
    public bool IsActive { get; private set; } = true;

    public virtual ICollection<DppCompetitorAccount> Accounts { get; private set; } = new List<DppCompetitorAccount>();

    public DppCompetitor() { }

    public static DppCompetitor Create(Guid organizationId, string name, string? website = null, string? notes = null)
    {
        // Whitespace-only names throw before anything is built. The stored name is trimmed, so "
        // Rival Co  " is saved as "Rival Co".
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Competitor name is required", nameof(name));

        return new DppCompetitor
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Website = website,
            Notes = notes,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Null means "leave unchanged" for all four fields. A blank name is also ignored, but an empty
    /// string for website, logo or notes is stored. Passing "" therefore clears those fields, while
    /// passing null keeps them.
    /// </summary>
    public void Update(string? name = null, string? website = null, string? logoUrl = null, string? notes = null)
    {
        if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        if (website != null) Website = website;
        if (logoUrl != null) LogoUrl = logoUrl;
        if (notes != null) Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Social media account for a competitor
/// </summary>
public class DppCompetitorAccount : BaseEntity
{
    public Guid CompetitorId { get; private set; }
    public virtual DppCompetitor Competitor { get; private set; } = null!;

    public DppPlatform Platform { get; private set; }
    public string Handle { get; private set; } = string.Empty;
    public string? ExternalId { get; private set; }
    public string? ProfileUrl { get; private set; }
    public string? DisplayName { get; private set; }
    public string? AvatarUrl { get; private set; }
    public bool IsVerified { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTime? LastSyncAt { get; private set; }

    public virtual ICollection<DppCompetitorMetrics> Metrics { get; private set; } = new List<DppCompetitorMetrics>();

    public DppCompetitorAccount() { }

    public static DppCompetitorAccount Create(Guid competitorId, DppPlatform platform, string handle, string? profileUrl = null)
    {
        if (string.IsNullOrWhiteSpace(handle))
            throw new ArgumentException("Handle is required", nameof(handle));

        return new DppCompetitorAccount
        {
            CompetitorId = competitorId,
            Platform = platform,
            Handle = handle.TrimStart('@'),
            ProfileUrl = profileUrl,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Overwrites all four profile fields with what is passed, nulls included, so a caller that
    /// knows only some values must pass the current ones back to keep them.
    /// </summary>
    public void UpdateProfile(string? displayName, string? avatarUrl, string? externalId, bool isVerified)
    {
        DisplayName = displayName;
        AvatarUrl = avatarUrl;
        ExternalId = externalId;
        IsVerified = isVerified;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only timestamps the account. No metrics snapshot is created here; snapshots come from
    /// DppCompetitorMetrics.Create.
    /// </summary>
    public void RecordSync()
    {
        LastSyncAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Daily metrics snapshot for competitor accounts
/// </summary>
public class DppCompetitorMetrics : BaseEntity
{
    public Guid CompetitorAccountId { get; private set; }
    public virtual DppCompetitorAccount CompetitorAccount { get; private set; } = null!;

    /// <summary>
    /// Set once by Create to the creation moment. The Set* methods below change only UpdatedAt, so
    /// a snapshot keeps its original recording time when its values are filled in later.
    /// </summary>
    public DateTime RecordedAt { get; private set; }
    public int? FollowerCount { get; private set; }
    public int? FollowingCount { get; private set; }
    public int? PostCount { get; private set; }
    public decimal? EngagementRate { get; private set; }
    public decimal? AvgLikes { get; private set; }
    public decimal? AvgComments { get; private set; }
    public decimal? AvgShares { get; private set; }
    public decimal? AvgViews { get; private set; }
    public int? PostsThisPeriod { get; private set; }
    public int? FollowerGrowth { get; private set; }
    public decimal? FollowerGrowthRate { get; private set; }
    public DppPlatform Platform { get; private set; }

    public DppCompetitorMetrics() { }

    /// <summary>
    /// Only follower count, post count and engagement rate can be given here. Every other metric
    /// stays null until the matching Set* method is called.
    /// </summary>
    public static DppCompetitorMetrics Create(Guid competitorAccountId, int? followerCount = null, int? postCount = null, decimal? engagementRate = null)
    {
        return new DppCompetitorMetrics
        {
            CompetitorAccountId = competitorAccountId,
            RecordedAt = DateTime.UtcNow,
            FollowerCount = followerCount,
            PostCount = postCount,
            EngagementRate = engagementRate,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Growth and growth rate are replaced even when omitted, so calling this without them resets
    /// both to null.
    /// </summary>
    public void SetFollowerMetrics(int followers, int following, int? growth = null, decimal? growthRate = null)
    {
        FollowerCount = followers;
        FollowingCount = following;
        FollowerGrowth = growth;
        FollowerGrowthRate = growthRate;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEngagementMetrics(decimal? rate, decimal? avgLikes, decimal? avgComments, decimal? avgShares, decimal? avgViews)
    {
        EngagementRate = rate;
        AvgLikes = avgLikes;
        AvgComments = avgComments;
        AvgShares = avgShares;
        AvgViews = avgViews;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// PostsThisPeriod is overwritten, so passing null clears any earlier value.
    /// </summary>
    public void SetPostMetrics(int postCount, int? postsThisPeriod)
    {
        PostCount = postCount;
        PostsThisPeriod = postsThisPeriod;
        UpdatedAt = DateTime.UtcNow;
    }
}
