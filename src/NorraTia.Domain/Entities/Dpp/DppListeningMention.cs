using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// A mention found from listening queries (social media, web, news, etc.)
/// </summary>
public class DppListeningMention : BaseEntity
{
    /// <summary>
    /// Required link to the owning listening query; the query itself has no tenant field of its own
    /// here beyond what the query carries.
    /// </summary>
    public Guid QueryId { get; private set; }
    public virtual DppListeningQuery Query { get; private set; } = null!;

    /// <summary>
    /// Source platform
    /// </summary>
    public DppPlatform Platform { get; private set; }

    /// <summary>
    /// Original post/mention ID from source
    /// </summary>
    public string ExternalId { get; private set; } = string.Empty;

    /// <summary>
    /// Author's display name
    /// </summary>
    public string? AuthorName { get; private set; }

    /// <summary>
    /// Author's handle/username
    /// </summary>
    public string? AuthorHandle { get; private set; }

    /// <summary>
    /// Author's avatar URL
    /// </summary>
    public string? AuthorAvatarUrl { get; private set; }

    /// <summary>
    /// Author's follower count
    /// </summary>
    public int? AuthorFollowers { get; private set; }

    /// <summary>
    /// Whether author is verified
    /// </summary>
    public bool AuthorVerified { get; private set; }

    /// <summary>
    /// The mention content/text
    /// </summary>
    public string Content { get; private set; } = string.Empty;

    /// <summary>
    /// URL to the original post/mention
    /// </summary>
    public string? ContentUrl { get; private set; }

    /// <summary>
    /// Media URLs (JSON array)
    /// </summary>
    public string? MediaUrls { get; private set; }

    /// <summary>
    /// Sentiment classification
    /// </summary>
    public DppSentiment Sentiment { get; private set; } = DppSentiment.Neutral;

    /// <summary>
    /// Sentiment score (-1 to 1)
    /// </summary>
    public decimal? SentimentScore { get; private set; }

    /// <summary>
    /// Key phrases extracted (JSON array)
    /// </summary>
    public string? KeyPhrases { get; private set; }

    /// <summary>
    /// Engagement metrics
    /// </summary>
    public int LikeCount { get; private set; }
    /// <summary>
    /// These three counts feed EngagementCount, which is only recomputed by SetEngagement.
    /// </summary>
    public int CommentCount { get; private set; }
    public int ShareCount { get; private set; }
    /// <summary>
    /// Stored sum of likes, comments and shares, e.g. 10 + 2 + 3 = 15; it is not kept in step if
    /// the three counts change any other way.
    /// </summary>
    public int EngagementCount { get; private set; }

    /// <summary>
    /// When the mention was posted
    /// </summary>
    public DateTime MentionedAt { get; private set; }

    /// <summary>
    /// When we ingested it
    /// </summary>
    public DateTime ProcessedAt { get; private set; }

    /// <summary>
    /// Whether user has reviewed this mention
    /// </summary>
    public bool IsRead { get; private set; }

    /// <summary>
    /// Whether user has responded/taken action
    /// </summary>
    public bool IsActioned { get; private set; }

    /// <summary>
    /// Action taken date
    /// </summary>
    public DateTime? ActionedAt { get; private set; }

    /// <summary>
    /// User who took action
    /// </summary>
    public string? ActionedBy { get; private set; }

    /// <summary>
    /// Notes about the mention/action
    /// </summary>
    public string? Notes { get; private set; }

    /// <summary>
    /// Public parameterless constructor for materialisation; Create is the path that stamps
    /// ProcessedAt and CreatedAt.
    /// </summary>
    public DppListeningMention() { }

    /// <summary>
    /// Builds a mention with no validation of the external id or content; ProcessedAt and CreatedAt
    /// are both set to the current UTC time.
    /// </summary>
    public static DppListeningMention Create(
        Guid queryId,
        DppPlatform platform,
        string externalId,
        string content,
        DateTime mentionedAt,
        string? authorName = null,
        string? authorHandle = null,
        string? contentUrl = null)
    {
        return new DppListeningMention
        {
            QueryId = queryId,
            Platform = platform,
            ExternalId = externalId,
            Content = content,
            MentionedAt = mentionedAt,
            AuthorName = authorName,
            AuthorHandle = authorHandle,
            ContentUrl = contentUrl,
            ProcessedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Overwrites every author field, so passing null clears a value rather than keeping the old
    /// one.
    /// </summary>
    public void SetAuthorInfo(string? name, string? handle, string? avatarUrl, int? followers, bool verified)
    {
        AuthorName = name;
        AuthorHandle = handle;
        AuthorAvatarUrl = avatarUrl;
        AuthorFollowers = followers;
        AuthorVerified = verified;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Counts are taken as given with no range check; the int sum can overflow for very large
    /// inputs.
    /// </summary>
    public void SetEngagement(int likes, int comments, int shares)
    {
        LikeCount = likes;
        CommentCount = comments;
        ShareCount = shares;
        EngagementCount = likes + comments + shares;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The score is stored as given with no check against the -1 to 1 range, and keyPhrases
    /// defaults to null, which clears any earlier phrases.
    /// </summary>
    public void SetSentiment(DppSentiment sentiment, decimal score, string? keyPhrases = null)
    {
        Sentiment = sentiment;
        SentimentScore = score;
        KeyPhrases = keyPhrases;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsRead()
    {
        IsRead = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each call overwrites the actor, the time and the notes, so a later action replaces the
    /// earlier record.
    /// </summary>
    public void MarkAsActioned(string actionedBy, string? notes = null)
    {
        IsActioned = true;
        ActionedAt = DateTime.UtcNow;
        ActionedBy = actionedBy;
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }
}
