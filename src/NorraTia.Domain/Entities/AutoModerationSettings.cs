using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Auto-Moderation Settings Entity
/// Configures automatic content moderation for an organization.
/// Controls spam detection, profanity filtering, link blocking and auto-banning.
/// </summary>
public class AutoModerationSettings : BaseEntity, ITenantEntity
{
    // ============================================
    // TENANT ISOLATION
    // ============================================

    /// <inheritdoc/>
    public Guid OrganizationId { get; set; }

    // ============================================
    // GENERAL SETTINGS
    // ============================================

    /// <summary>
    /// Whether spam detection is enabled for posts and comments.
    /// </summary>
    public bool SpamDetectionEnabled { get; set; } = true;

    /// <summary>
    /// Whether profanity filter is enabled.
    /// </summary>
    public bool ProfanityFilterEnabled { get; set; } = true;

    /// <summary>
    /// Whether link blocking is enabled.
    /// </summary>
    public bool LinkBlockingEnabled { get; set; } = false;

    /// <summary>
    /// Whether automatic banning is enabled.
    /// </summary>
    public bool AutoBanEnabled { get; set; } = true;

    // ============================================
    // SPAM DETECTION SETTINGS
    // ============================================

    /// <summary>
    /// Spam score threshold (0-100) above which content is flagged.
    /// </summary>
    public int SpamScoreThreshold { get; set; } = 80;

    /// <summary>
    /// Duration in minutes to check for duplicate content.
    /// </summary>
    public int DuplicateContentWindow { get; set; } = 10;

    /// <summary>
    /// Maximum posts allowed per user per minute.
    /// </summary>
    public int MaxPostsPerMinute { get; set; } = 5;

    /// <summary>
    /// Maximum URLs allowed in a single post.
    /// </summary>
    public int MaxUrlsPerPost { get; set; } = 2;

    /// <summary>
    /// Minimum post content length (to filter low-quality posts).
    /// </summary>
    public int MinPostLength { get; set; } = 3;

    /// <summary>
    /// Maximum post content length.
    /// </summary>
    public int MaxPostLength { get; set; } = 5000;

    // ============================================
    // PROFANITY FILTER SETTINGS
    // ============================================

    /// <summary>
    /// How profanity is handled when detected.
    /// </summary>
    public ProfanityFilterMode ProfanityFilterMode { get; set; } = ProfanityFilterMode.ReplaceWithAsterisks;

    /// <summary>
    /// Toxicity threshold (0.00-1.00) for auto-moderation.
    /// </summary>
    public decimal ToxicityThreshold { get; set; } = 0.80m;

    /// <summary>
    /// Whether to use AI-based toxicity detection.
    /// </summary>
    public bool UseAIDetection { get; set; } = true;

    // ============================================
    // LINK BLOCKING SETTINGS
    // ============================================

    /// <summary>
    /// Link blocking mode.
    /// </summary>
    public LinkBlockingMode LinkBlockingMode { get; set; } = LinkBlockingMode.BlocklistOnly;

    /// <summary>
    /// Whether URL shorteners are allowed.
    /// </summary>
    public bool AllowUrlShorteners { get; set; } = false;

    /// <summary>
    /// Whether to require manual approval for new domains.
    /// </summary>
    public bool RequireManualReviewForNewDomains { get; set; } = true;

    /// <summary>
    /// Domain age threshold in days. Posts with links from domains
    /// younger than this will be flagged for review.
    /// </summary>
    public int DomainAgeThresholdDays { get; set; } = 30;

    // ============================================
    // AUTO-BAN SETTINGS
    // ============================================

    /// <summary>
    /// Number of moderation strikes before auto-ban.
    /// </summary>
    public int AutoBanThreshold { get; set; } = 5;

    /// <summary>
    /// Ban duration in days (0 = permanent).
    /// </summary>
    public int BanDurationDays { get; set; } = 7;

    /// <summary>
    /// Number of auto-bans before permanent ban.
    /// </summary>
    public int PermanentBanThreshold { get; set; } = 10;

    /// <summary>
    /// Time window in days to count strikes for auto-ban.
    /// </summary>
    public int ReportTimeWindowDays { get; set; } = 30;

    // ============================================
    // FACTORY METHODS
    // ============================================

    /// <summary>
    /// Creates default auto-moderation settings for an organization.
    /// </summary>
    public static AutoModerationSettings CreateDefault(Guid organizationId) => new()
    {
        OrganizationId = organizationId,
        SpamDetectionEnabled = true,
        ProfanityFilterEnabled = true,
        LinkBlockingEnabled = false,
        AutoBanEnabled = true
    };
}
