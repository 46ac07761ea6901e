using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// NPC model router interface
/// Handles model tier selection, fallback logic, and credit calculation for NPC interactions
/// </summary>
public interface INpcModelRouter
{
    /// <summary>
    /// Selects LLM model ID based on model tier
    /// </summary>
    /// <param name="modelTier">Requested model tier (Nano, Mini, Full, Flagship)</param>
    /// <param name="subscriptionTier">Subscription tier (FREE, PRO, ENTERPRISE)</param>
    /// <param name="estimatedInputTokens">Estimated input tokens for context budget</param>
    /// <returns>Model selection result with allowed status and fallback info</returns>
    NpcModelSelection SelectModel(
        NpcModelTier modelTier,
        SubscriptionTier subscriptionTier,
        int estimatedInputTokens = 0);

    /// <summary>
    /// Gets fallback model ID for given tier and subscription
    /// </summary>
    string GetFallbackModel(NpcModelTier modelTier, SubscriptionTier subscriptionTier);

    /// <summary>
    /// Calculates credit cost for model usage
    /// </summary>
    /// <param name="modelId">Model ID used</param>
    /// <param name="inputTokens">Input tokens</param>
    /// <param name="outputTokens">Output tokens</param>
    /// <returns>Credit cost</returns>
    int CalculateCredits(string modelId, int inputTokens, int outputTokens);

    /// <summary>
    /// Estimates cost in USD for budget tracking
    /// </summary>
    decimal EstimateCostUsd(string modelId, int inputTokens, int outputTokens);

    /// <summary>
    /// Gets model context window size in tokens
    /// </summary>
    int GetContextWindowSize(string modelId);

    /// <summary>
    /// Gets available models for tier and subscription
    /// </summary>
    IReadOnlyList<NpcModelInfo> GetAvailableModels(NpcModelTier modelTier, SubscriptionTier subscriptionTier);

    /// <summary>
    /// Checks if model tier is allowed for subscription
    /// </summary>
    bool IsNpcTierAllowed(NpcModelTier modelTier, SubscriptionTier subscriptionTier);
}
