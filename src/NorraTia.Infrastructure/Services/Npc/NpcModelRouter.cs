using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Routes NPC interactions to the most cost-effective model
/// based on NPC role requirements and the organization's subscription tier.
/// </summary>
public class NpcModelRouter : INpcModelRouter
{
    /// <summary>
    /// Both lookup tables below are keyed by model id; every id in TierModelPreference must exist
    /// in ModelCatalog, or SelectModel throws KeyNotFoundException.
    /// </summary>
    private readonly ILogger<NpcModelRouter> _logger;

    /// <summary>
    /// Pricing matrix for supported models.
    /// </summary>
    private static readonly Dictionary<string, NpcModelInfo> ModelCatalog = new()
    {
        // Economy tier (always available)
        ["grok-3-mini"] = new NpcModelInfo
        {
            ModelId = "grok-3-mini",
            Provider = "xai",
            DisplayName = "Grok 3 Mini",
            Tier = NpcModelTier.Economy,
            ContextWindow = 131_072,
            InputCostPer1K = 0.0003m,
            OutputCostPer1K = 0.0005m,
            MinimumSubscriptionTier = SubscriptionTier.Free
        },
        ["gpt-4o-mini"] = new NpcModelInfo
        {
            ModelId = "gpt-4o-mini",
            Provider = "openai",
            DisplayName = "GPT-4o Mini",
            Tier = NpcModelTier.Economy,
            ContextWindow = 128_000,
            InputCostPer1K = 0.00015m,
            OutputCostPer1K = 0.0006m,
            MinimumSubscriptionTier = SubscriptionTier.Free
        },
        // Standard tier (Pro+)
        ["gpt-4o"] = new NpcModelInfo
        {
            ModelId = "gpt-4o",
            Provider = "openai",
            DisplayName = "GPT-4o",
            Tier = NpcModelTier.Standard,
            ContextWindow = 128_000,
            InputCostPer1K = 0.0025m,
            OutputCostPer1K = 0.01m,
            MinimumSubscriptionTier = SubscriptionTier.Pro
        },
        ["grok-3"] = new NpcModelInfo
        {
            ModelId = "grok-3",
            Provider = "xai",
            DisplayName = "Grok 3",
            Tier = NpcModelTier.Standard,
            ContextWindow = 131_072,
            InputCostPer1K = 0.003m,
            OutputCostPer1K = 0.015m,
            MinimumSubscriptionTier = SubscriptionTier.Pro
        },
        // Premium tier (Enterprise only)
        ["o4-mini"] = new NpcModelInfo
        {
            ModelId = "o4-mini",
            Provider = "openai",
            DisplayName = "o4-mini (Reasoning)",
            Tier = NpcModelTier.Premium,
            ContextWindow = 200_000,
            InputCostPer1K = 0.0011m,
            OutputCostPer1K = 0.0044m,
            MinimumSubscriptionTier = SubscriptionTier.Enterprise
        },
        ["claude-sonnet-4"] = new NpcModelInfo
        {
            ModelId = "claude-sonnet-4",
            Provider = "anthropic",
            DisplayName = "Claude Sonnet 4",
            Tier = NpcModelTier.Premium,
            ContextWindow = 200_000,
            InputCostPer1K = 0.003m,
            OutputCostPer1K = 0.015m,
            MinimumSubscriptionTier = SubscriptionTier.Enterprise
        }
    };

    /// <summary>
    /// Maps each model tier to its preferred models.
    /// </summary>
    private static readonly Dictionary<NpcModelTier, string[]> TierModelPreference = new()
    {
        [NpcModelTier.Economy] = ["gpt-4o-mini", "grok-3-mini"],
        [NpcModelTier.Standard] = ["gpt-4o", "grok-3"],
        [NpcModelTier.Premium] = ["o4-mini", "claude-sonnet-4"]
    };

    /// <summary>
    /// Maximum NPC tier for each subscription.
    /// </summary>
    private static readonly Dictionary<SubscriptionTier, NpcModelTier> MaxTierBySubscription = new()
    {
        [SubscriptionTier.Free] = NpcModelTier.Economy,
        [SubscriptionTier.Hobbyist] = NpcModelTier.Economy,
        [SubscriptionTier.Family] = NpcModelTier.Standard,
        [SubscriptionTier.Pro] = NpcModelTier.Standard,
        [SubscriptionTier.Club] = NpcModelTier.Premium,
        [SubscriptionTier.Museum] = NpcModelTier.Premium,
        [SubscriptionTier.Dealer] = NpcModelTier.Premium,
        [SubscriptionTier.Enterprise] = NpcModelTier.Premium,
    };

    /// <summary>
    /// Base credit cost per interaction by tier.
    /// </summary>
    private static readonly Dictionary<NpcModelTier, int> BaseCreditsPerTier = new()
    {
        [NpcModelTier.Economy] = 1,
        [NpcModelTier.Standard] = 3,
        [NpcModelTier.Premium] = 5
    };

    public NpcModelRouter(ILogger<NpcModelRouter> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Select the optimal model for an NPC interaction, considering both
    /// the NPC's preferred tier and the organization's subscription level.
    /// Downgrade is transparent — the NPC persona doesn't change.
    /// </summary>
    public NpcModelSelection SelectModel(NpcModelTier modelTier, SubscriptionTier subscriptionTier, int estimatedInputTokens = 0)
    {
        var effectiveTier = GetEffectiveTier(modelTier, subscriptionTier);
        var wasDemoted = effectiveTier != modelTier;

        // Indexer access requires every NpcModelTier value to have an entry; a new tier without
        // one throws here.
        var candidates = TierModelPreference[effectiveTier];

        // If estimated input tokens exceed model's context, try next option
        var selectedModelId = candidates[0];
        bool isContextFallback = false;

        // With no estimate (0 or negative) the context window is not checked at all.
        if (estimatedInputTokens > 0)
        {
            foreach (var candidateId in candidates)
            {
                var candidateInfo = ModelCatalog[candidateId];
                // With a 131,072-token window the limit is 117,964.8, so an input of 117,964
                // tokens fits and 117,965 does not.
                if (estimatedInputTokens < candidateInfo.ContextWindow * 0.9) // 10% safety margin
                {
                    selectedModelId = candidateId;
                    break;
                }
                // If no candidate fits, selectedModelId stays the first candidate and is still
                // returned, marked as a context fallback.
                isContextFallback = true; // If we reach here, we skipped at least one candidate
            }
        }

        var modelInfo = ModelCatalog[selectedModelId];

        var reason = wasDemoted
            ? $"Demoted from {modelTier} to {effectiveTier} (subscription: {subscriptionTier})"
            : $"Selected {effectiveTier} tier model for {subscriptionTier} subscription";

        if (isContextFallback)
            reason += " (fallback due to context window)";

        _logger.LogDebug("NPC Model Router: {ModelId} selected for tier {Tier}, subscription {Sub}. Reason: {Reason}",
            selectedModelId, modelTier, subscriptionTier, reason);

        return new NpcModelSelection
        {
            ModelId = modelInfo.ModelId,
            Provider = modelInfo.Provider,
            ContextWindow = modelInfo.ContextWindow,
            MaxOutputTokens = Math.Min(4096, modelInfo.ContextWindow / 4),
            InputCostPer1K = modelInfo.InputCostPer1K,
            OutputCostPer1K = modelInfo.OutputCostPer1K,
            BaseCreditsPerInteraction = BaseCreditsPerTier[effectiveTier],
            IsFallback = wasDemoted || isContextFallback,
            SelectionReason = reason
        };
    }

    /// <summary>
    /// Get cross-provider fallback if primary provider is unavailable.
    /// </summary>
    public string GetFallbackModel(NpcModelTier modelTier, SubscriptionTier subscriptionTier)
    {
        var effectiveTier = GetEffectiveTier(modelTier, subscriptionTier);
        var candidates = TierModelPreference[effectiveTier];

        // Return second option as cross-provider fallback
        return candidates.Length > 1 ? candidates[1] : candidates[0];
    }

    /// <summary>
    /// Calculate credits consumed by an NPC interaction.
    /// </summary>
    public int CalculateCredits(string modelId, int inputTokens, int outputTokens)
    {
        if (!ModelCatalog.TryGetValue(modelId, out var modelInfo))
        {
            _logger.LogWarning("Unknown model {ModelId} for credit calculation, using Economy tier", modelId);
            // Unknown models are billed at the lowest base rate rather than failing the call.
            return BaseCreditsPerTier[NpcModelTier.Economy];
        }

        var baseCredits = BaseCreditsPerTier[modelInfo.Tier];
        // One extra credit per full 2,000 tokens, truncated: 3,999 total tokens on Standard gives
        // 3 + 1 = 4. The Max keeps negative token counts from going below the base.
        return Math.Max(baseCredits, baseCredits + ((inputTokens + outputTokens) / 2000));
    }

    /// <summary>
    /// Estimate monetary cost in USD for token usage.
    /// </summary>
    public decimal EstimateCostUsd(string modelId, int inputTokens, int outputTokens)
    {
        if (!ModelCatalog.TryGetValue(modelId, out var modelInfo))
        {
            _logger.LogWarning("Unknown model {ModelId} for cost estimation, returning 0", modelId);
            // Returns zero cost rather than throwing, so unknown models go into cost totals as
            // free.
            return 0m;
        }

        // Dividing by 1000m keeps decimal arithmetic: 1,500 input tokens on gpt-4o-mini cost 1.5 ×
        // 0.00015 = 0.000225.
        var inputCost = (inputTokens / 1000m) * modelInfo.InputCostPer1K;
        var outputCost = (outputTokens / 1000m) * modelInfo.OutputCostPer1K;
        // Rounded to six decimal places to match the precision of the per-1K prices.
        return Math.Round(inputCost + outputCost, 6);
    }

    /// <summary>
    /// Get the maximum context window for a given model.
    /// </summary>
    public int GetContextWindowSize(string modelId)
    {
        if (!ModelCatalog.TryGetValue(modelId, out var modelInfo))
        {
            return 128_000; // safe default
        }

        return modelInfo.ContextWindow;
    }

    /// <summary>
    /// Get all available models for a given tier.
    /// </summary>
    public IReadOnlyList<NpcModelInfo> GetAvailableModels(NpcModelTier modelTier, SubscriptionTier subscriptionTier)
    {
        var effectiveTier = GetEffectiveTier(modelTier, subscriptionTier);
        return TierModelPreference[effectiveTier]
            .Where(id => ModelCatalog.ContainsKey(id))
            .Select(id => ModelCatalog[id])
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Check if an NPC tier is available for the given subscription.
    /// </summary>
    public bool IsNpcTierAllowed(NpcModelTier modelTier, SubscriptionTier subscriptionTier)
    {
        // Subscriptions missing from the map fall back to Economy, the same rule as
        // GetEffectiveTier.
        var maxTier = MaxTierBySubscription.GetValueOrDefault(subscriptionTier, NpcModelTier.Economy);
        return modelTier <= maxTier;
    }

    /// <summary>
    /// Resolve effective tier based on subscription (downgrade, never upgrade).
    /// </summary>
    private NpcModelTier GetEffectiveTier(NpcModelTier requestedTier, SubscriptionTier subscriptionTier)
    {
        var maxTier = MaxTierBySubscription.GetValueOrDefault(subscriptionTier, NpcModelTier.Economy);

        // Only lowers the tier: a request at or below the subscription maximum comes back
        // unchanged.
        if (requestedTier <= maxTier)
            return requestedTier;

        _logger.LogInformation("NPC tier demoted from {Requested} to {Effective} for subscription {Sub}",
            requestedTier, maxTier, subscriptionTier);

        return maxTier;
    }
}
