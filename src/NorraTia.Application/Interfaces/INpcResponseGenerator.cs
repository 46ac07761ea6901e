using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Context information for NPC response generation.
/// </summary>
public record NpcContext
{
    /// <summary>
    /// Current game time.
    /// </summary>
    public DateTime GameTime { get; init; }

    /// <summary>
    /// Current era.
    /// </summary>
    public RailroadEra Era { get; init; }

    /// <summary>
    /// NPC's current location description.
    /// </summary>
    public string? Location { get; init; }

    /// <summary>
    /// Current weather conditions.
    /// </summary>
    public string? Weather { get; init; }

    /// <summary>
    /// Active trains in the area.
    /// </summary>
    public string? ActiveTrains { get; init; }

    /// <summary>
    /// Pending orders or tasks.
    /// </summary>
    public string? PendingOrders { get; init; }

    /// <summary>
    /// Recent events the NPC should be aware of.
    /// </summary>
    public string? RecentEvents { get; init; }

    /// <summary>
    /// Current operational issues.
    /// </summary>
    public string? CurrentIssues { get; init; }

    /// <summary>
    /// Other NPCs present.
    /// </summary>
    public string? NearbyNpcs { get; init; }

    /// <summary>
    /// Previous conversation context.
    /// </summary>
    public string? ConversationHistory { get; init; }

    /// <summary>
    /// Additional role-specific context.
    /// </summary>
    public string? RoleSpecificContext { get; init; }
}

/// <summary>
/// Result of an NPC response generation.
/// </summary>
public record NpcResponseResult
{
    /// <summary>
    /// Whether generation succeeded.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Error message if failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Generated response text (in character).
    /// </summary>
    public string Response { get; init; } = string.Empty;

    /// <summary>
    /// AI model used.
    /// </summary>
    public string ModelUsed { get; init; } = string.Empty;

    /// <summary>
    /// Input tokens used.
    /// </summary>
    public int InputTokens { get; init; }

    /// <summary>
    /// Output tokens generated.
    /// </summary>
    public int OutputTokens { get; init; }

    /// <summary>
    /// Estimated cost.
    /// </summary>
    public decimal EstimatedCostUsd { get; init; }

    /// <summary>
    /// Credits charged.
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Response time in milliseconds.
    /// </summary>
    public int ResponseTimeMs { get; init; }

    /// <summary>
    /// Sentiment analysis of the response context.
    /// </summary>
    public string? Sentiment { get; init; }

    /// <summary>
    /// Any actions the response triggered (for game systems).
    /// </summary>
    public string? TriggeredActions { get; init; }

    /// <summary>
    /// Updated NPC mood after this interaction.
    /// </summary>
    public NpcMood? UpdatedMood { get; init; }

    /// <summary>
    /// Error result factory.
    /// </summary>
    public static NpcResponseResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}

/// <summary>
/// Result of NPC autonomous decision-making.
/// </summary>
public record NpcDecisionResult
{
    /// <summary>
    /// Whether decision-making succeeded.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Error message if failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Decision made by the NPC.
    /// </summary>
    public string Decision { get; init; } = string.Empty;

    /// <summary>
    /// Reasoning for the decision.
    /// </summary>
    public string? Reasoning { get; init; }

    /// <summary>
    /// Actions to be taken as JSON.
    /// </summary>
    public string? Actions { get; init; }

    /// <summary>
    /// Priority level.
    /// </summary>
    public int Priority { get; init; } = 3;

    /// <summary>
    /// Whether human confirmation is recommended.
    /// </summary>
    public bool RequiresConfirmation { get; init; }

    /// <summary>
    /// AI model used.
    /// </summary>
    public string ModelUsed { get; init; } = string.Empty;

    /// <summary>
    /// Input tokens.
    /// </summary>
    public int InputTokens { get; init; }

    /// <summary>
    /// Output tokens.
    /// </summary>
    public int OutputTokens { get; init; }

    /// <summary>
    /// Estimated cost.
    /// </summary>
    public decimal EstimatedCostUsd { get; init; }

    /// <summary>
    /// Credits charged.
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Response time in milliseconds.
    /// </summary>
    public int ResponseTimeMs { get; init; }

    /// <summary>
    /// Error result factory.
    /// </summary>
    public static NpcDecisionResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };

    /// <summary>
    /// Result indicating no action taken.
    /// </summary>
    public static NpcDecisionResult NoAction(string reason) => new()
    {
        Success = true,
        Decision = "No action required",
        Reasoning = reason
    };
}
