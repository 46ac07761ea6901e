using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a message in an NPC conversation
/// </summary>
public class NpcSessionMessage : BaseEntity
{
    /// <summary>
    /// The conversation this message belongs to
    /// </summary>
    public Guid NpcConversationId { get; private set; }
    
    /// <summary>
    /// Message content (player input or NPC response)
    /// </summary>
    public string Content { get; private set; } = string.Empty;
    
    /// <summary>
    /// Whether this is a player message (true) or NPC response (false)
    /// </summary>
    public bool IsPlayerMessage { get; private set; }
    
    /// <summary>
    /// AI model used for NPC response
    /// </summary>
    public string? ModelUsed { get; private set; }
    
    /// <summary>
    /// Input tokens used
    /// </summary>
    public int InputTokens { get; private set; }
    
    /// <summary>
    /// Output tokens generated
    /// </summary>
    public int OutputTokens { get; private set; }
    
    /// <summary>
    /// Total tokens for this message
    /// </summary>
    public int TotalTokens => InputTokens + OutputTokens;
    
    /// <summary>
    /// Estimated monetary cost (for tracking/reporting)
    /// </summary>
    public decimal EstimatedCostUsd { get; private set; }
    
    /// <summary>
    /// Credits charged for this message
    /// </summary>
    public int CreditsCharged { get; private set; }
    
    /// <summary>
    /// Response time in milliseconds
    /// </summary>
    public int ResponseTimeMs { get; private set; }
    
    /// <summary>
    /// In-game timestamp when message was sent
    /// </summary>
    public DateTime GameTime { get; private set; }
    
    /// <summary>
    /// NPC sentiment during message
    /// </summary>
    public string? Sentiment { get; private set; }
    
    /// <summary>
    /// Actions triggered by this message (JSON string)
    /// </summary>
    public string? TriggeredActions { get; private set; }

    // Navigation Properties
    public virtual NpcSessionConversation Conversation { get; private set; } = null!;

    private NpcSessionMessage() { }

    public static NpcSessionMessage CreatePlayerMessage(
        Guid conversationId,
        string content,
        DateTime gameTime,
        string? createdBy = null)
    {
        // Player messages carry no cost: tokens, credits and response time are all zero and
        // ModelUsed stays null.
        return new NpcSessionMessage
        {
            NpcConversationId = conversationId,
            IsPlayerMessage = true,
            Content = content,
            GameTime = gameTime,
            InputTokens = 0,
            OutputTokens = 0,
            EstimatedCostUsd = 0,
            CreditsCharged = 0,
            ResponseTimeMs = 0,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    public static NpcSessionMessage CreateNpcResponse(
        Guid conversationId,
        string content,
        DateTime gameTime,
        string modelUsed,
        int inputTokens,
        int outputTokens,
        decimal estimatedCostUsd,
        int creditsCharged,
        int responseTimeMs,
        string? sentiment = null,
        string? triggeredActions = null,
        string? createdBy = null)
    {
        // Only NPC responses carry model, token, cost and timing figures; these also feed the
        // conversation totals through AddMessage.
        return new NpcSessionMessage
        {
            NpcConversationId = conversationId,
            IsPlayerMessage = false,
            Content = content,
            GameTime = gameTime,
            ModelUsed = modelUsed,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            EstimatedCostUsd = estimatedCostUsd,
            CreditsCharged = creditsCharged,
            ResponseTimeMs = responseTimeMs,
            Sentiment = sentiment,
            TriggeredActions = triggeredActions,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Update with triggered actions
    /// </summary>
    public void SetTriggeredActions(string actionsJson)
    {
        // Replaces any earlier actions rather than appending to them.
        TriggeredActions = actionsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update sentiment analysis
    /// </summary>
    public void SetSentiment(string sentiment)
    {
        // Replaces any sentiment set at creation.
        Sentiment = sentiment;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Calculate response time in seconds
    /// </summary>
    public TimeSpan GetResponseTime() => TimeSpan.FromMilliseconds(ResponseTimeMs);
}
