/*
 * Per-tier token limits: a context maximum plus separate allowances for the system prompt, memory,
 * conversation and response.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Token budget allocation per model tier.
/// </summary>
public record TokenBudget
{
    public NpcModelTier Tier { get; init; }
    public int MaxContextTokens { get; init; }
    public int SystemPromptBudget { get; init; }
    public int MemoryBudget { get; init; }
    public int ConversationBudget { get; init; }
    public int ResponseBudget { get; init; }
}
