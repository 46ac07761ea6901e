using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Snapshot of an NPC persona's state.
/// </summary>
public record NpcGameState
{
    public Guid NpcPersonaId { get; init; }
    /// <summary>
    /// Strings default to empty rather than null, so readers need no null checks on these
    /// properties.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public NpcRole Role { get; init; }
    public string RoleTitle { get; init; } = string.Empty;
    public NpcMood Mood { get; init; }
    public NpcSkillLevel SkillLevel { get; init; }
    public string Location { get; init; } = string.Empty;
    public bool IsAvailable { get; init; }
    public bool IsPlayerControlled { get; init; }
    public string? CurrentTask { get; init; }
    public string? AssignmentName { get; init; }
    public DateTime? LastInteraction { get; init; }
}

/// <summary>
/// A single message in the NPC's conversation memory.
/// </summary>
public record NpcMemoryMessage
{
    public string Role { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; }
    /// <summary>
    /// Kept separate from Timestamp so a message can be placed in simulated game time as well as
    /// real time.
    /// </summary>
    public DateTime GameTime { get; init; }
    public int EstimatedTokens { get; init; }
    public string? Sentiment { get; init; }
}

/// <summary>
/// Conversation memory with its token usage and remaining budget.
/// </summary>
public record ConversationMemory
{
    public Guid ConversationId { get; init; }
    /// <summary>
    /// The list is mutable even though the record is init-only: adding or removing messages changes
    /// every copy made with a with-expression, since copies share the same list instance.
    /// </summary>
    public List<NpcMemoryMessage> Messages { get; init; } = new();
    public string? Summary { get; init; }
    public int TotalTokensUsed { get; init; }
    public int TokenBudgetRemaining { get; init; }
    public int MessagesTrimmed { get; init; }
}

/// <summary>
/// A fact learned about the player.
/// </summary>
public record PlayerFact
{
    public string Key { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public PlayerFactCategory Category { get; init; }
    public DateTime LearnedAt { get; init; }
    public DateTime? ExpiresAt { get; init; }
    /// <summary>
    /// Defaults to 5 when a fact is created without an explicit importance; WorldFact uses the same
    /// default.
    /// </summary>
    public int Importance { get; init; } = 5;
}

/// <summary>
/// A world fact learned about the simulation state.
/// </summary>
public record WorldFact
{
    public string Key { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public DateTime LearnedAt { get; init; }
    public int Importance { get; init; } = 5;
}
