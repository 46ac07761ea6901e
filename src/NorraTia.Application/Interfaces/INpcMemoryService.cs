using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// NPC memory service interface
/// Handles memory storage, retrieval, and context management for NPC agents
/// </summary>
public interface INpcMemoryService
{
    /// <summary>
    /// Stores a conversation message in NPC memory
    /// </summary>
    /// <param name="npcPersonaId">NPC persona ID</param>
    /// <param name="conversationId">Conversation ID</param>
    /// <param name="message">Message content</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task StoreMessageAsync(
        Guid npcPersonaId,
        Guid conversationId,
        NpcMemoryMessage message,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets conversation history from memory (tiered by model)
    /// </summary>
    /// <param name="npcPersonaId">NPC persona ID</param>
    /// <param name="conversationId">Conversation ID</param>
    /// <param name="modelTier">Model tier (determines how many memories to retrieve)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Conversation memory messages</returns>
    Task<ConversationMemory> GetConversationMemoryAsync(
        Guid npcPersonaId,
        Guid conversationId,
        NpcModelTier modelTier,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores a player fact (player-specific knowledge)
    /// </summary>
    Task StorePlayerFactAsync(
        Guid npcPersonaId,
        Guid playerId,
        PlayerFact fact,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all facts about a specific player
    /// </summary>
    Task<IReadOnlyList<PlayerFact>> GetPlayerFactsAsync(
        Guid npcPersonaId,
        Guid playerId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores a world fact (global simulation knowledge)
    /// </summary>
    Task StoreWorldFactAsync(
        Guid npcPersonaId,
        WorldFact fact,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recent world facts
    /// </summary>
    Task<IReadOnlyList<WorldFact>> GetWorldFactsAsync(
        Guid npcPersonaId,
        string? category = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds memory context string for LLM injection
    /// Combines conversation history + player facts + world facts
    /// </summary>
    Task<NpcMemoryContext> BuildMemoryContextAsync(
        Guid npcPersonaId,
        Guid conversationId,
        Guid? playerId,
        NpcModelTier modelTier,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Summarizes conversation for long-term storage
    /// Used when conversation is archived
    /// </summary>
    Task<string> SummarizeConversationAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears conversation memory (used when conversation is closed/archived)
    /// </summary>
    Task ClearConversationMemoryAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets token budget for memory retrieval based on model tier
    /// </summary>
    TokenBudget GetTokenBudget(NpcModelTier modelTier);
}
