/*
 * Stores one attributed fact about an entity: a fact type, its value, the source it came from, an
 * optional 0–100 confidence, verification details and a primary/alternate flag. New facts start
 * unverified and primary. Callers choose between competing values with MarkPrimary and
 * MarkAlternate, and record a review with Verify. Update and UpdateConfidence enforce the
 * confidence range.
 */
namespace NorraTia.Domain.Entities.Research;

using NorraTia.SharedKernel;

/// <summary>
/// Individual fact with direct attribution to source.
/// Multiple facts can be extracted from one source.
/// </summary>
public class ResearchFact : BaseEntity
{
    public string EntityType { get; private set; } = string.Empty;
    public Guid EntityId { get; private set; }

    public Guid SourceId { get; private set; }
    public string FactType { get; private set; } = string.Empty; // "Built", "Builder", "Configuration", etc.
    public string FactValue { get; private set; } = string.Empty;
    /// <summary>
    /// Null means no confidence was given. UpdateConfidence and Update keep non-null values within
    /// 0 to 100.
    /// </summary>
    public int? Confidence { get; private set; }
    public bool IsVerified { get; private set; }
    public Guid? VerifiedBy { get; private set; }
    public DateTimeOffset? VerifiedAt { get; private set; }
    public bool IsPrimary { get; private set; }

    // Navigation
    public ResearchSource? Source { get; private set; }
    public Guid? ResearchSourceId { get; private set; }
    public virtual ResearchSource? ResearchSource { get; private set; }

    private ResearchFact() { }

    public static ResearchFact Create(
        string entityType,
        Guid entityId,
        Guid sourceId,
        string factType,
        string factValue,
        int? confidence = null)
    {
        return new ResearchFact
        {
            EntityType = entityType,
            EntityId = entityId,
            SourceId = sourceId,
            FactType = factType,
            FactValue = factValue,
            Confidence = confidence,
            IsVerified = false,
            IsPrimary = true
        };
    }

    public void RepointEntity(string entityType, Guid entityId)
    {
        if (string.IsNullOrWhiteSpace(entityType)) throw new ArgumentException("Entity type cannot be empty", nameof(entityType));
        EntityType = entityType;
        EntityId = entityId;
    }

    /// <summary>
    /// Each call changes only this fact's flag. No other fact is demoted or promoted here.
    /// </summary>
    public void MarkAlternate() => IsPrimary = false;
    public void MarkPrimary() => IsPrimary = true;

    /// <summary>
    /// Calling this again replaces the verifier and the timestamp with the latest ones.
    /// </summary>
    public void Verify(Guid verifiedByUserId)
    {
        IsVerified = true;
        VerifiedBy = verifiedByUserId;
        VerifiedAt = DateTimeOffset.UtcNow;
    }

    public void UpdateConfidence(int confidence)
    {
        // The bounds are inclusive: 0 and 100 pass, while -1 or 101 throw and leave the stored
        // confidence unchanged.
        if (confidence < 0 || confidence > 100)
            throw new ArgumentOutOfRangeException(nameof(confidence), "Confidence must be between 0 and 100");

        Confidence = confidence;
    }

    public void Update(string factType, string factValue, int? confidence = null)
    {
        if (string.IsNullOrWhiteSpace(factType))
            throw new ArgumentException("Fact type cannot be empty", nameof(factType));

        if (string.IsNullOrWhiteSpace(factValue))
            throw new ArgumentException("Fact value cannot be empty", nameof(factValue));

        if (confidence.HasValue && (confidence < 0 || confidence > 100))
            throw new ArgumentOutOfRangeException(nameof(confidence), "Confidence must be between 0 and 100");

        FactType = factType;
        FactValue = factValue;
        // A null confidence keeps the previous value, so a fact at 80 stays at 80. Update cannot
        // clear the confidence to null.
        if (confidence.HasValue)
        {
            Confidence = confidence;
        }
    }
}
