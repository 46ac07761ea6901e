/*
 * Represents one message in an inbox conversation. It is created through one of three factories,
 * each of which fixes the direction. Inbound messages carry an optional external id and media,
 * outbound ones record the sending user, and auto-responses are outbound with IsAutoResponse set
 * and the id of the rule that produced them. Each factory stamps SentAt and CreatedAt with the
 * current UTC time. Afterwards a message can be marked read, given a sentiment, marked failed with
 * a reason, or given its external id. None of this updates the owning conversation's summary or
 * unread count.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents an individual message within an inbox conversation.
/// </summary>
public class DppInboxMessage : BaseEntity
{
    public Guid ConversationId { get; private set; }
    public virtual DppInboxConversation Conversation { get; private set; } = null!;

    public string? ExternalMessageId { get; private set; }
    public DppMessageDirection Direction { get; private set; }
    public DppInboxMessageType MessageType { get; private set; }
    public string Content { get; private set; } = string.Empty;

    public string? MediaUrls { get; private set; }
    public DateTime SentAt { get; private set; }
    public DateTime? ReadAt { get; private set; }

    public Guid? SentByUserId { get; private set; }

    public bool IsAutoResponse { get; private set; }
    public Guid? AutoResponseRuleId { get; private set; }

    public decimal? SentimentScore { get; private set; }
    public DppSentiment? Sentiment { get; private set; }

    public DateTime? FailedAt { get; private set; }
    public string? FailureReason { get; private set; }
    public DppPlatform Platform { get; private set; }

    public DppInboxMessage()
    {
    }

    public static DppInboxMessage CreateInbound(
        Guid conversationId,
        string content,
        DppInboxMessageType messageType,
        string? externalMessageId = null,
        string? mediaUrls = null)
    {
        return new DppInboxMessage
        {
            ConversationId = conversationId,
            Content = content,
            MessageType = messageType,
            Direction = DppMessageDirection.Inbound,
            ExternalMessageId = externalMessageId,
            MediaUrls = mediaUrls,
            SentAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The sending user is required here, while ExternalMessageId starts null and is filled later
    /// through SetExternalId.
    /// </summary>
    public static DppInboxMessage CreateOutbound(
        Guid conversationId,
        string content,
        Guid sentByUserId,
        DppInboxMessageType messageType,
        string? mediaUrls = null)
    {
        return new DppInboxMessage
        {
            ConversationId = conversationId,
            Content = content,
            MessageType = messageType,
            Direction = DppMessageDirection.Outbound,
            SentByUserId = sentByUserId,
            MediaUrls = mediaUrls,
            SentAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Auto-responses carry no sending user or media; the rule id identifies their source instead.
    /// </summary>
    public static DppInboxMessage CreateAutoResponse(
        Guid conversationId,
        string content,
        Guid autoResponseRuleId,
        DppInboxMessageType messageType)
    {
        return new DppInboxMessage
        {
            ConversationId = conversationId,
            Content = content,
            MessageType = messageType,
            Direction = DppMessageDirection.Outbound,
            IsAutoResponse = true,
            AutoResponseRuleId = autoResponseRuleId,
            SentAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void MarkAsRead()
    {
        // Each call overwrites ReadAt, so the time of the latest call is kept.
        ReadAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The score is stored as given, with no range check and no check that it agrees with the
    /// sentiment.
    /// </summary>
    public void SetSentiment(DppSentiment sentiment, decimal score)
    {
        Sentiment = sentiment;
        SentimentScore = score;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkFailed(string reason)
    {
        // Direction and SentAt are left unchanged; a non-null FailedAt is the only failure marker.
        FailedAt = DateTime.UtcNow;
        FailureReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetExternalId(string externalId)
    {
        ExternalMessageId = externalId;
        UpdatedAt = DateTime.UtcNow;
    }
}
