using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service interface for Digital Presence Platform listening and monitoring.
/// Provides access to mentions, keywords, competitors, and sentiment analysis.
/// </summary>
public interface IDppListeningService
{
    // =========================================================================
    // MENTIONS
    // =========================================================================

    /// <summary>
    /// Get mentions matching filter criteria with pagination.
    /// </summary>
    Task<(IEnumerable<DppMention> Items, int TotalCount, int UnreadCount)> GetMentionsAsync(
        Guid organizationId,
        MentionFilter filter,
        int skip,
        int take,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific mention by ID.
    /// </summary>
    Task<DppMention?> GetMentionAsync(
        Guid organizationId,
        Guid mentionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark a mention as read.
    /// </summary>
    Task MarkMentionReadAsync(
        Guid organizationId,
        Guid mentionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark a mention as actioned.
    /// </summary>
    Task MarkMentionActionedAsync(
        Guid organizationId,
        Guid mentionId,
        Guid userId,
        string? action = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get mention summary statistics.
    /// </summary>
    Task<ListeningSummary> GetSummaryAsync(
        Guid organizationId,
        TimeSpan period,
        CancellationToken cancellationToken = default);

    // =========================================================================
    // KEYWORDS
    // =========================================================================

    /// <summary>
    /// Get all keyword configurations for an organization.
    /// </summary>
    Task<List<DppKeywordConfig>> GetKeywordsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Add a new keyword configuration.
    /// </summary>
    Task<DppKeywordConfig> AddKeywordAsync(
        Guid organizationId,
        KeywordSetupDto setup,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update a keyword configuration.
    /// </summary>
    Task<DppKeywordConfig?> UpdateKeywordAsync(
        Guid organizationId,
        Guid keywordId,
        KeywordSetupDto setup,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a keyword configuration.
    /// </summary>
    Task DeleteKeywordAsync(
        Guid organizationId,
        Guid keywordId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Toggle keyword active status.
    /// </summary>
    Task<DppKeywordConfig?> ToggleKeywordAsync(
        Guid organizationId,
        Guid keywordId,
        CancellationToken cancellationToken = default);

    // =========================================================================
    // COMPETITORS
    // =========================================================================

    /// <summary>
    /// Get all competitors for an organization.
    /// </summary>
    Task<List<DppCompetitor>> GetCompetitorsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Add a new competitor to track.
    /// </summary>
    Task<DppCompetitor> AddCompetitorAsync(
        Guid organizationId,
        CompetitorSetupDto setup,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update a competitor configuration.
    /// </summary>
    Task<DppCompetitor?> UpdateCompetitorAsync(
        Guid organizationId,
        Guid competitorId,
        CompetitorSetupDto setup,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a competitor.
    /// </summary>
    Task DeleteCompetitorAsync(
        Guid organizationId,
        Guid competitorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refresh competitor metrics from platform APIs.
    /// </summary>
    Task RefreshCompetitorMetricsAsync(
        Guid organizationId,
        Guid competitorId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Summary statistics for mentions over a time period.
/// </summary>
public class ListeningSummary
{
    /// <summary>
    /// Total number of mentions.
    /// </summary>
    public int TotalMentions { get; set; }

    /// <summary>
    /// Number of unread mentions.
    /// </summary>
    public int UnreadMentions { get; set; }

    /// <summary>
    /// Count by platform.
    /// </summary>
    public Dictionary<DppPlatform, int> ByPlatform { get; set; } = new();

    /// <summary>
    /// Positive sentiment count.
    /// </summary>
    public int PositiveMentions { get; set; }

    /// <summary>
    /// Neutral sentiment count.
    /// </summary>
    public int NeutralMentions { get; set; }

    /// <summary>
    /// Negative sentiment count.
    /// </summary>
    public int NegativeMentions { get; set; }

    /// <summary>
    /// Overall sentiment score (-1 to 1).
    /// </summary>
    public decimal OverallSentiment { get; set; }

    /// <summary>
    /// Total reach from mentions.
    /// </summary>
    public int TotalReach { get; set; }

    /// <summary>
    /// Total engagement on mentions.
    /// </summary>
    public int TotalEngagement { get; set; }

    /// <summary>
    /// Top keywords/phrases in mentions.
    /// </summary>
    public List<string> TopKeyPhrases { get; set; } = new();
}

/// <summary>
/// Filter options for mention queries.
/// </summary>
public class MentionFilter
{
    /// <summary>
    /// Filter by platform.
    /// </summary>
    public DppPlatform? Platform { get; set; }

    /// <summary>
    /// Filter by sentiment.
    /// </summary>
    public DppSentiment? Sentiment { get; set; }

    /// <summary>
    /// Filter by read status.
    /// </summary>
    public bool? IsRead { get; set; }

    /// <summary>
    /// Filter by actioned status.
    /// </summary>
    public bool? IsActioned { get; set; }

    /// <summary>
    /// Filter by mentions after this date.
    /// </summary>
    public DateTime? Since { get; set; }

    /// <summary>
    /// Filter by mentions before this date.
    /// </summary>
    public DateTime? Until { get; set; }

    /// <summary>
    /// Search term to filter content.
    /// </summary>
    public string? SearchQuery { get; set; }
}
