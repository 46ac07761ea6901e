using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>Output of model selection — model + the cost parameters needed for per-interaction credit charging.</summary>
public record NpcModelSelection
{
    public required string ModelId { get; init; }
    public required string Provider { get; init; }
    /// <summary>
    /// Token counts; zero means not set, since nothing here requires them.
    /// </summary>
    public int ContextWindow { get; init; }
    public int MaxOutputTokens { get; init; }
    /// <summary>USD cost per 1,000 input tokens.</summary>
    public decimal InputCostPer1K { get; init; }
    /// <summary>USD cost per 1,000 output tokens.</summary>
    public decimal OutputCostPer1K { get; init; }
    /// <summary>
    /// Flat credit charge per interaction, applied alongside the token costs. At 0.5 per 1K input,
    /// 2,000 input tokens cost 1.0 USD.
    /// </summary>
    public int BaseCreditsPerInteraction { get; init; }
    /// <summary>True if this selection is a fallback.</summary>
    public bool IsFallback { get; init; }
    /// <summary>Human-readable reason for the selection.</summary>
    public string? SelectionReason { get; init; }
}

/// <summary>Per-tenant quota snapshot.</summary>
public record NpcUsageStats
{
    public Guid OrganizationId { get; init; }
    public string SubscriptionTier { get; init; } = string.Empty;
    public NpcModelTier MaxAllowedTier { get; init; }
    /// <summary>
    /// Daily and monthly counts are meant to be compared against their matching limits; the record
    /// itself enforces nothing.
    /// </summary>
    public int DailyInteractions { get; init; }
    public int DailyLimit { get; init; }
    public int MonthlyInteractions { get; init; }
    public int MonthlyLimit { get; init; }
    /// <summary>
    /// Summed tokens across all interactions held in an int, which overflows past about 2.1
    /// billion.
    /// </summary>
    public int TotalTokensUsed { get; init; }
    public int TotalCreditsCharged { get; init; }
    public decimal TotalEstimatedCostUsd { get; init; }
    /// <summary>
    /// Keyed by role name with an exact, case-sensitive match; starts empty rather than null.
    /// </summary>
    public Dictionary<string, int> InteractionsByRole { get; init; } = new();
    public Dictionary<string, int> CreditsByRole { get; init; } = new();
}

/// <summary>Catalog entry describing a single available model and its cost/tier characteristics.</summary>
public record NpcModelInfo
{
    /// <summary>The exact provider model identifier.</summary>
    public required string ModelId { get; init; }

    /// <summary>The provider hosting this model.</summary>
    public required string Provider { get; init; }

    /// <summary>Human-readable model name.</summary>
    public required string DisplayName { get; init; }

    /// <summary>The capability/cost tier this model belongs to.</summary>
    public NpcModelTier Tier { get; init; }

    /// <summary>Maximum input context window in tokens.</summary>
    public int ContextWindow { get; init; }

    /// <summary>USD cost per 1,000 input tokens.</summary>
    public decimal InputCostPer1K { get; init; }

    /// <summary>USD cost per 1,000 output tokens.</summary>
    public decimal OutputCostPer1K { get; init; }

    /// <summary>Minimum subscription tier required to access this model.</summary>
    public SubscriptionTier MinimumSubscriptionTier { get; init; }
}
