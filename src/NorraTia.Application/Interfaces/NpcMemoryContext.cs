using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Token-budgeted memory context assembled for a single NPC interaction.
/// </summary>
public record NpcMemoryContext
{
    public string SystemMemoryPrompt { get; init; } = string.Empty;
    public List<NpcMemoryMessage> RecentMessages { get; init; } = new();
    public int TotalTokensUsed { get; init; }
    /// <summary>
    /// Tokens still unspent under the budget after the system prompt and messages were added.
    /// </summary>
    public int TokenBudgetRemaining { get; init; }
    public int PlayerFactsIncluded { get; init; }
    public int WorldFactsIncluded { get; init; }
    /// <summary>
    /// Count of older messages left out to stay within the budget.
    /// </summary>
    public int MessagesTrimmed { get; init; }
}
