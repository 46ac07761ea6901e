using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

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
