using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// NPC agent service interface
/// Handles NPC conversation generation, decision-making, and handoff briefings using LLM and memory
/// </summary>
public interface INpcAgentService
{
    /// <summary>
    /// Generates NPC response to a player message in private chat
    /// Uses LLM with persona system prompt and vector-retrieved memory
    /// </summary>
    /// <param name="npc">NPC persona</param>
    /// <param name="conversation">Active conversation</param>
    /// <param name="playerMessage">Player's message content</param>
    /// <param name="context">Current game context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>NPC response with tokens and costs</returns>
    Task<NpcResponseResult> SendMessageAsync(
        NpcPersona npc,
        NpcSessionConversation conversation,
        string playerMessage,
        NpcContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets NPC to brief incoming player on the game situation
    /// Called when session assignment is created (shift handoff)
    /// </summary>
    /// <param name="npc">NPC persona</param>
    /// <param name="assignment">Session assignment</param>
    /// <param name="context">Current game context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>NPC briefing message</returns>
    Task<NpcResponseResult> GetHandoffBriefingAsync(
        NpcPersona npc,
        NpcSessionAssignment assignment,
        NpcContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes NPC autonomous decision without player interaction
    /// Used by dispatchers, yardmasters, etc. to make routine decisions
    /// </summary>
    /// <param name="npc">NPC persona</param>
    /// <param name="assignment">Session assignment</param>
    /// <param name="context">Decision context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Decision result</returns>
    Task<NpcDecisionResult> MakeDecisionAsync(
        NpcPersona npc,
        NpcSessionAssignment assignment,
        NpcContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates conversation summary for handoff or archival
    /// </summary>
    /// <param name="npc">NPC persona</param>
    /// <param name="assignment">Session assignment</param>
    /// <param name="context">Current context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Summary text</returns>
    Task<string> GenerateHandoffSummaryAsync(
        NpcPersona npc,
        NpcSessionAssignment assignment,
        NpcContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets model ID for given tier
    /// </summary>
    string GetModelForTier(NpcModelTier tier);

    /// <summary>
    /// Calculates token count for message
    /// </summary>
    int EstimateTokens(string message);

    /// <summary>
    /// Calculates credit cost for token usage
    /// </summary>
    int CalculateCredits(NpcModelTier tier, int inputTokens, int outputTokens);
}
