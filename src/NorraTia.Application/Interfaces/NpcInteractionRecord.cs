/*
 * Immutable record of one NPC interaction: participants, model tier and model used, token counts,
 * cost, credits charged and response time.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents a single NPC interaction record.
/// </summary>
public record NpcInteractionRecord
{
    public Guid OrganizationId { get; init; }
    public Guid NpcPersonaId { get; init; }
    public Guid? PlayerId { get; init; }
    public Guid? ConversationId { get; init; }
    public NpcRole Role { get; init; }
    public NpcModelTier ModelTier { get; init; }
    /// <summary>
    /// Defaults to empty, not null.
    /// </summary>
    public string ModelUsed { get; init; } = string.Empty;
    public string InteractionType { get; init; } = string.Empty;
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
    public int CreditsCharged { get; init; }
    public int ResponseTimeMs { get; init; }
    /// <summary>
    /// Defaults to the UTC time at construction unless an initializer sets it.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
