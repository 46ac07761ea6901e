/*
 * Caches one generated summary for an entity, identified by its type and id, along with optional
 * highlights and a hash of the facts it was built from. Callers compare a freshly computed facts
 * hash through NeedsRegeneration. When it differs, they replace the text through UpdateSummary,
 * which also restamps GeneratedAt.
 */
namespace NorraTia.Domain.Entities.Research;

using NorraTia.SharedKernel;

/// <summary>
/// AI-generated summary for a research entity.
/// Cached to avoid repeated Grok calls.
/// </summary>
public class ResearchEntitySummary : BaseEntity
{
    public string EntityType { get; private set; } = string.Empty;
    public Guid EntityId { get; private set; }

    public string Summary { get; private set; } = string.Empty;
    public string? Highlights { get; private set; } // JSON array

    public string GeneratedBy { get; private set; } = string.Empty; // "XAI" | "Claude"
    public DateTimeOffset GeneratedAt { get; private set; }
    public Guid? ResearchSourceId { get; private set; }
    public virtual ResearchSource? ResearchSource { get; private set; }
    public Guid? SourceId { get; private set; }
    public int FactsUsed { get; private set; }
    /// <summary>
    /// NeedsRegeneration compares against this value. Null means no hash was recorded.
    /// </summary>
    public string? FactsHash { get; private set; } // For cache invalidation

    private ResearchEntitySummary() { }

    public static ResearchEntitySummary Create(
        string entityType,
        Guid entityId,
        string summary,
        string generatedBy,
        int factsUsed,
        string? highlights = null,
        string? factsHash = null)
    {
        return new ResearchEntitySummary
        {
            EntityType = entityType,
            EntityId = entityId,
            Summary = summary,
            Highlights = highlights,
            GeneratedBy = generatedBy,
            GeneratedAt = DateTimeOffset.UtcNow,
            FactsUsed = factsUsed,
            FactsHash = factsHash
        };
    }

    public void RepointEntity(string entityType, Guid entityId)
    {
        // Create performs no such check, but repointing requires a non-blank entity type.
        if (string.IsNullOrWhiteSpace(entityType)) throw new ArgumentException("Entity type cannot be empty", nameof(entityType));
        EntityType = entityType;
        EntityId = entityId;
    }

    /// <summary>
    /// Every argument replaces the stored value, so leaving out highlights or factsHash clears them
    /// to null rather than keeping the old ones.
    /// </summary>
    public void UpdateSummary(string summary, int factsUsed, string? highlights = null, string? factsHash = null)
    {
        Summary = summary;
        Highlights = highlights;
        FactsUsed = factsUsed;
        FactsHash = factsHash;
        GeneratedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Plain string equality. For example, a stored "a1" against a current "b2" gives true, and a
    /// null stored hash against any non-null current hash also gives true.
    /// </summary>
    public bool NeedsRegeneration(string currentFactsHash)
    {
        return FactsHash != currentFactsHash;
    }
}
