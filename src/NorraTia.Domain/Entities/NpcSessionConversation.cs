using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a conversation between the player and an NPC on a specific mission.
/// Tracks game time (in-world timestamps) vs real time for accurate operational tracking.
/// </summary>
public class NpcSessionConversation : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    
    /// <summary>
    /// The operations session this conversation belongs to
    /// </summary>
    public Guid OpsSessionId { get; private set; }
    
    /// <summary>
    /// The NPC persona participating in this conversation
    /// </summary>
    public Guid NpcPersonaId { get; private set; }
    
    /// <summary>
    /// The player who initiated the conversation (if applicable)
    /// </summary>
    public Guid? PlayerId { get; private set; }
    
    /// <summary>
    /// Current context/mission code being discussed
    /// </summary>
    public string? Context { get; private set; }
    
    /// <summary>
    /// When the conversation started (real time)
    /// </summary>
    public DateTime StartedAt { get; private set; }
    
    /// <summary>
    /// When the conversation ended (null if ongoing)
    /// </summary>
    public DateTime? EndedAt { get; private set; }
    
    /// <summary>
    /// Whether the conversation is still active
    /// </summary>
    public bool IsActive { get; private set; } = true;
    
    /// <summary>
    /// In-game timestamp when conversation started
    /// </summary>
    public DateTime GameTimeStart { get; private set; }
    
    /// <summary>
    /// In-game timestamp when conversation ended
    /// </summary>
    public DateTime? GameTimeEnd { get; private set; }
    
    /// <summary>
    /// Total messages in this conversation
    /// </summary>
    public int MessageCount { get; private set; }
    
    /// <summary>
    /// Total input tokens used
    /// </summary>
    public int TotalInputTokens { get; private set; }
    
    /// <summary>
    /// Total output tokens generated
    /// </summary>
    public int TotalOutputTokens { get; private set; }
    
    /// <summary>
    /// Total credits charged for this conversation
    /// </summary>
    public int TotalCreditsCharged { get; private set; }
    
    /// <summary>
    /// Estimated monetary cost
    /// </summary>
    public decimal TotalEstimatedCostUsd { get; private set; }

    // Navigation Properties
    public virtual ICollection<NpcSessionMessage> Messages { get; private set; } = new List<NpcSessionMessage>();
    /// <summary>
    /// Declared non-null for the mapper; it is unset until the persona is loaded.
    /// </summary>
    public virtual NpcPersona NpcPersona { get; private set; } = null!;

    private NpcSessionConversation() { }

    public static NpcSessionConversation Create(
        Guid organizationId,
        Guid opsSessionId,
        Guid npcPersonaId,
        Guid? playerId,
        DateTime gameTime,
        string? context = null,
        string? createdBy = null)
    {
        // Counters start at zero so AddMessage can accumulate from the first message.
        return new NpcSessionConversation
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            NpcPersonaId = npcPersonaId,
            PlayerId = playerId,
            Context = context,
            StartedAt = DateTime.UtcNow,
            GameTimeStart = gameTime,
            IsActive = true,
            MessageCount = 0,
            TotalInputTokens = 0,
            TotalOutputTokens = 0,
            TotalCreditsCharged = 0,
            TotalEstimatedCostUsd = 0,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Add a message to this conversation and update token totals
    /// </summary>
    public void AddMessage(int inputTokens, int outputTokens, decimal estimatedCostUsd, int creditsCharged)
    {
        // Totals are kept in step with each message by the caller; nothing here checks that the
        // figures match the message rows or are non-negative.
        MessageCount++;
        // The token counters are int, so very long conversations can overflow under unchecked
        // arithmetic.
        TotalInputTokens += inputTokens;
        TotalOutputTokens += outputTokens;
        TotalEstimatedCostUsd += estimatedCostUsd;
        TotalCreditsCharged += creditsCharged;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// End the conversation
    /// </summary>
    public void End(DateTime gameTimeEnd)
    {
        // Calling End again overwrites EndedAt and GameTimeEnd; there is no guard against ending
        // twice.
        IsActive = false;
        EndedAt = DateTime.UtcNow;
        GameTimeEnd = gameTimeEnd;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the conversation context
    /// </summary>
    public void SetContext(string? context)
    {
        Context = context;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get total tokens used (input + output)
    /// </summary>
    public int GetTotalTokens() => TotalInputTokens + TotalOutputTokens;

    /// <summary>
    /// Calculate duration in real time
    /// </summary>
    public TimeSpan GetDuration()
    {
        // An ongoing conversation measures up to now, so its duration keeps growing until End is
        // called.
        return (EndedAt ?? DateTime.UtcNow) - StartedAt;
    }

    public void Delete(string? deletedBy = null)
    {
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
