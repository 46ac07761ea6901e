using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// The chatbot's part in one inbox conversation: its replies, their cost, and its handoff.
/// </summary>
public class DppChatbotConversation : BaseEntity
{
    public Guid InboxConversationId { get; private set; }
    public virtual DppInboxConversation InboxConversation { get; private set; } = null!;

    public Guid ChatbotConfigId { get; private set; }
    public virtual DppChatbotConfig ChatbotConfig { get; private set; } = null!;

    public string? SessionToken { get; private set; }
    public DppChatbotStatus Status { get; private set; } = DppChatbotStatus.Active;
    public DateTime StartedAt { get; private set; }
    public int AutoReplyCount { get; private set; }
    public int TotalTokensUsed { get; private set; }
    public decimal EstimatedCost { get; private set; }

    public Guid? HandedOffToUserId { get; private set; }
    public string? HandoffReason { get; private set; }
    public DateTime? HandedOffAt { get; private set; }

    public int? CustomerSatisfaction { get; private set; }
    public string? FeedbackComment { get; private set; }

    /// <summary>
    /// Create is the path that sets StartedAt and CreatedAt; this constructor leaves them default.
    /// </summary>
    public DppChatbotConversation() { }

    public static DppChatbotConversation Create(Guid inboxConversationId, Guid chatbotConfigId) =>
        new()
        {
            InboxConversationId = inboxConversationId,
            ChatbotConfigId = chatbotConfigId,
            StartedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };

    /// <summary>
    /// True once the chatbot has sent as many replies as it may.
    /// </summary>
    public bool ShouldHandOff(int maxAutoReplies) => AutoReplyCount >= maxAutoReplies;

    /// <summary>
    /// Counts and totals only grow. Status is not checked, so replies after a handoff still add to
    /// them.
    /// </summary>
    public void RecordAutoReply(int tokensUsed, decimal cost)
    {
        AutoReplyCount++;
        TotalTokensUsed += tokensUsed;
        EstimatedCost += cost;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// No guard on Status: calling again replaces the handoff user, reason and time.
    /// </summary>
    public void HandOff(Guid userId, string reason)
    {
        Status = DppChatbotStatus.HandedOff;
        HandedOffToUserId = userId;
        HandoffReason = reason;
        HandedOffAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The satisfaction value is stored without a range check.
    /// </summary>
    public void SetFeedback(int satisfaction, string? comment)
    {
        CustomerSatisfaction = satisfaction;
        FeedbackComment = comment;
        UpdatedAt = DateTime.UtcNow;
    }
}
