/*
 * Keeps NPC memory in process, in three layers: per-conversation message lists, per-NPC-and-player
 * facts, and per-NPC world facts, plus stored conversation summaries. Store methods add to or
 * upsert these lists, and the get methods return sorted or budget-trimmed copies.
 * BuildMemoryContextAsync combines all layers into one prompt block and token count, using the
 * per-tier limits from GetTokenBudget. A summary appears in conversation memory only after
 * SummarizeConversationAsync has stored it. Each list is guarded by locking on the list itself, so
 * readers copy under the lock and work on the copy.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

public class NpcMemoryService : INpcMemoryService
{
    private readonly ILogger<NpcMemoryService> _logger;

    // In-memory storage
    private readonly ConcurrentDictionary<Guid, List<NpcMemoryMessage>> _shortTermMemory = new();
    /// <summary>
    /// Keyed by the string "{npcPersonaId}:{playerId}", so facts about one player are held
    /// separately for each NPC.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<PlayerFact>> _mediumTermMemory = new();
    /// <summary>
    /// Keyed by NPC persona id; within a list, Key plus Category identify a fact.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<WorldFact>> _longTermMemory = new();
    /// <summary>
    /// Filled only by SummarizeConversationAsync and read by GetConversationMemoryAsync; removed
    /// together with the messages on clear.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _conversationSummaries = new();

    // Token estimation: ~4 chars per token
    private const int EstimatedTokensPerChar = 4;

    public NpcMemoryService(ILogger<NpcMemoryService> logger)
    {
        _logger = logger;
    }

    #region Short-Term Memory

    /// <summary>
    /// Messages are keyed by conversation id alone; npcPersonaId plays no part in storage. GetOrAdd
    /// creates the list on first use, and the lock serialises Add against readers copying the same
    /// list.
    /// </summary>
    public Task StoreMessageAsync(Guid npcPersonaId, Guid conversationId, NpcMemoryMessage message, CancellationToken cancellationToken = default)
    {
        var messages = _shortTermMemory.GetOrAdd(conversationId, _ => new List<NpcMemoryMessage>());
        
        lock (messages)
        {
            messages.Add(message);
        }

        _logger.LogDebug("Stored message in short-term memory for conversation {ConversationId}, total: {Count}", 
            conversationId, messages.Count);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the newest messages that fit the tier's ConversationBudget, in chronological order,
    /// with any stored summary counted first.
    /// </summary>
    public Task<ConversationMemory> GetConversationMemoryAsync(
        Guid npcPersonaId, 
        Guid conversationId, 
        NpcModelTier modelTier,
        CancellationToken cancellationToken = default)
    {
        var budget = GetTokenBudget(modelTier);
        var conversationBudget = budget.ConversationBudget;

        // Unknown conversation: empty result with the whole conversation budget remaining.
        if (!_shortTermMemory.TryGetValue(conversationId, out var allMessages))
        {
            return Task.FromResult(new ConversationMemory
            {
                ConversationId = conversationId,
                TokenBudgetRemaining = conversationBudget
            });
        }

        List<NpcMemoryMessage> messages;
        lock (allMessages)
        {
            // Work on a snapshot, so the trimming loop is not affected by concurrent
            // StoreMessageAsync calls.
            messages = new List<NpcMemoryMessage>(allMessages);
        }

        // Apply rolling window - keep most recent messages within token budget
        var trimmedMessages = new List<NpcMemoryMessage>();
        var tokensUsed = 0;
        var messagesTrimmed = 0;

        // Get conversation summary if exists
        _conversationSummaries.TryGetValue(conversationId, out var summary);
        // The summary's tokens are charged before any message, so a long summary leaves less room
        // for messages.
        if (summary != null)
        {
            tokensUsed += EstimateTokenCount(summary);
        }

        // Add messages from most recent, respecting budget
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var message = messages[i];
            // A precomputed positive EstimatedTokens is trusted; zero or less falls back to
            // estimating from Content.
            var messageTokens = message.EstimatedTokens > 0 
                ? message.EstimatedTokens 
                : EstimateTokenCount(message.Content);

            // The walk stops at the first message that does not fit, so older, smaller messages
            // are not tried. Example: budget 10, no summary, tokens oldest to newest [4, 5, 3]: 3
            // fits (3), 5 fits (8), 4 would make 12, so messagesTrimmed = 0 + 1 = 1.
            if (tokensUsed + messageTokens > conversationBudget)
            {
                messagesTrimmed = i + 1;
                break;
            }

            tokensUsed += messageTokens;
            // Inserting at the front turns the newest-first walk back into oldest-first order.
            trimmedMessages.Insert(0, message);
        }

        return Task.FromResult(new ConversationMemory
        {
            ConversationId = conversationId,
            Messages = trimmedMessages,
            Summary = summary,
            TotalTokensUsed = tokensUsed,
            TokenBudgetRemaining = conversationBudget - tokensUsed,
            MessagesTrimmed = messagesTrimmed
        });
    }

    #endregion

    #region Medium-Term Memory

    /// <summary>
    /// Upserts by Key alone: a fact with the same Key replaces the earlier one, whatever its
    /// Category.
    /// </summary>
    public Task StorePlayerFactAsync(Guid npcPersonaId, Guid playerId, PlayerFact fact, CancellationToken cancellationToken = default)
    {
        var key = $"{npcPersonaId}:{playerId}";
        var facts = _mediumTermMemory.GetOrAdd(key, _ => new List<PlayerFact>());

        lock (facts)
        {
            // Update existing fact or add new one
            var existingIndex = facts.FindIndex(f => f.Key == fact.Key);
            if (existingIndex >= 0)
            {
                facts[existingIndex] = fact;
            }
            else
            {
                facts.Add(fact);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Expired facts are filtered out of the result but remain stored; a fact without ExpiresAt
    /// never expires.
    /// </summary>
    public Task<IReadOnlyList<PlayerFact>> GetPlayerFactsAsync(Guid npcPersonaId, Guid playerId, CancellationToken cancellationToken = default)
    {
        var key = $"{npcPersonaId}:{playerId}";

        if (!_mediumTermMemory.TryGetValue(key, out var facts))
        {
            return Task.FromResult<IReadOnlyList<PlayerFact>>(Array.Empty<PlayerFact>());
        }

        List<PlayerFact> sortedFacts;
        lock (facts)
        {
            // One timestamp for the whole filter, so every fact is compared against the same
            // moment.
            var now = DateTime.UtcNow;
            // Filter expired facts, sort by importance and recency
            sortedFacts = facts
                .Where(f => !f.ExpiresAt.HasValue || f.ExpiresAt.Value > now)
                .OrderByDescending(f => f.Importance)
                .ThenByDescending(f => f.LearnedAt)
                .ToList();
        }

        return Task.FromResult<IReadOnlyList<PlayerFact>>(sortedFacts.AsReadOnly());
    }

    #endregion

    #region Long-Term Memory

    /// <summary>
    /// Upserts by Key and Category together, so one Key may exist once per category.
    /// </summary>
    public Task StoreWorldFactAsync(Guid npcPersonaId, WorldFact fact, CancellationToken cancellationToken = default)
    {
        var facts = _longTermMemory.GetOrAdd(npcPersonaId, _ => new List<WorldFact>());

        lock (facts)
        {
            // Update existing fact or add new one
            var existingIndex = facts.FindIndex(f => f.Key == fact.Key && f.Category == fact.Category);
            if (existingIndex >= 0)
            {
                facts[existingIndex] = fact;
            }
            else
            {
                facts.Add(fact);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null category returns all of the NPC's facts; otherwise only exact category matches.
    /// Results are ordered by Importance, then newest LearnedAt.
    /// </summary>
    public Task<IReadOnlyList<WorldFact>> GetWorldFactsAsync(Guid npcPersonaId, string? category = null, CancellationToken cancellationToken = default)
    {
        if (!_longTermMemory.TryGetValue(npcPersonaId, out var facts))
        {
            return Task.FromResult<IReadOnlyList<WorldFact>>(Array.Empty<WorldFact>());
        }

        List<WorldFact> sortedFacts;
        lock (facts)
        {
            var filtered = category != null 
                ? facts.Where(f => f.Category == category) 
                : facts;

            sortedFacts = filtered
                .OrderByDescending(f => f.Importance)
                .ThenByDescending(f => f.LearnedAt)
                .ToList();
        }

        return Task.FromResult<IReadOnlyList<WorldFact>>(sortedFacts.AsReadOnly());
    }

    #endregion

    #region Memory Context Building

    /// <summary>
    /// World facts go in first, then player facts, and both share one MemoryBudget. Because each
    /// list is sorted by importance, the most important facts claim the budget first.
    /// </summary>
    public async Task<NpcMemoryContext> BuildMemoryContextAsync(
        Guid npcPersonaId,
        Guid conversationId,
        Guid? playerId,
        NpcModelTier modelTier,
        CancellationToken cancellationToken = default)
    {
        var budget = GetTokenBudget(modelTier);
        var memoryBuilder = new System.Text.StringBuilder();
        var totalTokens = 0;
        var playerFactsIncluded = 0;
        var worldFactsIncluded = 0;

        // Get world facts (always included)
        var worldFacts = await GetWorldFactsAsync(npcPersonaId, cancellationToken: cancellationToken);
        // The heading is written when any facts exist, even if none of them fits the budget.
        if (worldFacts.Any())
        {
            memoryBuilder.AppendLine("## Known Facts");
            foreach (var fact in worldFacts)
            {
                var factLine = $"- [{fact.Category}] {fact.Key}: {fact.Value}";
                var factTokens = EstimateTokenCount(factLine);

                // Stops at the first fact that does not fit; later facts in the list are skipped
                // even if shorter.
                if (totalTokens + factTokens > budget.MemoryBudget)
                    break;

                memoryBuilder.AppendLine(factLine);
                totalTokens += factTokens;
                worldFactsIncluded++;
            }
            memoryBuilder.AppendLine();
        }

        // Get player facts if player ID provided
        if (playerId.HasValue)
        {
            // Player facts get only what the world facts left of MemoryBudget.
            var playerFacts = await GetPlayerFactsAsync(npcPersonaId, playerId.Value, cancellationToken);
            if (playerFacts.Any())
            {
                memoryBuilder.AppendLine("## Player Notes");
                foreach (var fact in playerFacts)
                {
                    var factLine = $"- [{fact.Category}] {fact.Key}: {fact.Value}";
                    var factTokens = EstimateTokenCount(factLine);

                    if (totalTokens + factTokens > budget.MemoryBudget)
                        break;

                    memoryBuilder.AppendLine(factLine);
                    totalTokens += factTokens;
                    playerFactsIncluded++;
                }
                memoryBuilder.AppendLine();
            }
        }

        // Get conversation memory
        var conversation = await GetConversationMemoryAsync(npcPersonaId, conversationId, modelTier, cancellationToken);
        // The summary is appended without a heading. Its tokens come from
        // conversation.TotalTokensUsed, not totalTokens.
        if (!string.IsNullOrEmpty(conversation.Summary))
        {
            memoryBuilder.AppendLine(conversation.Summary);
        }

        // Remaining budget subtracts every reserved slice from the context size. Standard tier
        // example: 32000 - 1500 memory - 9000 conversation - 2000 system - 6000 response = 13500.
        return new NpcMemoryContext
        {
            SystemMemoryPrompt = memoryBuilder.ToString(),
            RecentMessages = conversation.Messages,
            TotalTokensUsed = totalTokens + conversation.TotalTokensUsed,
            TokenBudgetRemaining = budget.MaxContextTokens - totalTokens - conversation.TotalTokensUsed - budget.SystemPromptBudget - budget.ResponseBudget,
            PlayerFactsIncluded = playerFactsIncluded,
            WorldFactsIncluded = worldFactsIncluded,
            MessagesTrimmed = conversation.MessagesTrimmed
        };
    }

    /// <summary>
    /// Builds a counts-plus-topics summary from a snapshot of the messages and caches it for later
    /// GetConversationMemoryAsync calls. The two early "no history" strings are returned but not
    /// stored.
    /// </summary>
    public Task<string> SummarizeConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        if (!_shortTermMemory.TryGetValue(conversationId, out var messages))
        {
            return Task.FromResult("No conversation history to summarize.");
        }

        List<NpcMemoryMessage> messagesCopy;
        lock (messages)
        {
            messagesCopy = new List<NpcMemoryMessage>(messages);
        }

        if (!messagesCopy.Any())
        {
            return Task.FromResult("No messages in conversation.");
        }

        // Simple extractive summary (first few + key exchanges)
        var summary = new System.Text.StringBuilder();
        summary.AppendLine($"Conversation summary ({messagesCopy.Count} messages):");

        // Only the exact roles "user" and "assistant" are counted; other roles appear only in the
        // total.
        var userMessages = messagesCopy.Where(m => m.Role == "user").ToList();
        var assistantMessages = messagesCopy.Where(m => m.Role == "assistant").ToList();

        summary.AppendLine($"- Player sent {userMessages.Count} messages");
        summary.AppendLine($"- NPC responded {assistantMessages.Count} times");

        // Include first user message as context
        if (userMessages.Any())
        {
            summary.AppendLine($"- First topic: {Truncate(userMessages.First().Content, 100)}");
        }

        // Include last user message as recent topic
        if (userMessages.Count > 1)
        {
            summary.AppendLine($"- Last topic: {Truncate(userMessages.Last().Content, 100)}");
        }

        var result = summary.ToString();
        // The indexer replaces any earlier summary for this conversation.
        _conversationSummaries[conversationId] = result;

        return Task.FromResult(result);
    }

    /// <summary>
    /// Only short-term state and the summary are dropped; player and world facts stay.
    /// </summary>
    public Task ClearConversationMemoryAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        _shortTermMemory.TryRemove(conversationId, out _);
        _conversationSummaries.TryRemove(conversationId, out _);

        _logger.LogDebug("Cleared short-term memory for conversation {ConversationId}", conversationId);
        return Task.CompletedTask;
    }

    #endregion

    #region Token Budget

    /// <summary>
    /// Each known tier's four slices add up exactly to MaxContextTokens, e.g. Premium 4000 + 8000 +
    /// 100000 + 16000 = 128000. Unknown tiers get Economy's numbers but keep their own Tier value.
    /// </summary>
    public TokenBudget GetTokenBudget(NpcModelTier modelTier)
    {
        return modelTier switch
        {
            NpcModelTier.Premium => new TokenBudget
            {
                Tier = NpcModelTier.Premium,
                MaxContextTokens = 128000,
                SystemPromptBudget = 4000,
                MemoryBudget = 8000,
                ConversationBudget = 100000,
                ResponseBudget = 16000
            },
            NpcModelTier.Standard => new TokenBudget
            {
                Tier = NpcModelTier.Standard,
                MaxContextTokens = 32000,
                SystemPromptBudget = 2000,
                MemoryBudget = 4000,
                ConversationBudget = 20000,
                ResponseBudget = 6000
            },
            NpcModelTier.Economy => new TokenBudget
            {
                Tier = NpcModelTier.Economy,
                MaxContextTokens = 16000,
                SystemPromptBudget = 1000,
                MemoryBudget = 2000,
                ConversationBudget = 10000,
                ResponseBudget = 3000
            },
            _ => new TokenBudget
            {
                Tier = modelTier,
                MaxContextTokens = 16000,
                SystemPromptBudget = 1000,
                MemoryBudget = 2000,
                ConversationBudget = 10000,
                ResponseBudget = 3000
            }
        };
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Integer division by 4 rounds down, e.g. 10 characters give 2 tokens and 3 characters give 0;
    /// null or empty gives 0.
    /// </summary>
    private static int EstimateTokenCount(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        // Rough estimation: ~4 characters per token for English text
        return text.Length / EstimatedTokensPerChar;
    }

    /// <summary>
    /// Text longer than maxLength is cut and "..." added, so 150 characters with maxLength 100
    /// become 103; null or empty is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        return text.Substring(0, maxLength) + "...";
    }

    #endregion
}
