/*
 * Tracks one authoring conversation from Start to End. Along the way it adds up the cost of each
 * turn and keeps the latest JSON emitted. Start fixes ExpiresAt at seven days after StartedAt; the
 * expiry is stored here, not enforced.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One Webb interactive-authoring conversation against a SystemRulebook.
/// Expires 7 days after it is started.
/// </summary>
public class WebbAuthoringSession : BaseEntity, ITenantEntity
{
    public Guid SystemRulebookId { get; private set; }
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; private set; }
    public DateTime StartedAt { get; private set; }
    public DateTime? EndedAt { get; private set; }
    public decimal TotalCostUsd { get; private set; }
    public string? LastEmittedJsonBlob { get; private set; }
    public DateTime ExpiresAt { get; private set; }

    public virtual ICollection<WebbAuthoringTurn> Turns { get; private set; } = new List<WebbAuthoringTurn>();

    private WebbAuthoringSession()
    {
        // EF Core
    }

    public static WebbAuthoringSession Start(Guid systemRulebookId, Guid organizationId, Guid userId)
    {
        // Empty rulebook or user ids throw; the session opens with zero cost and no end time.
        if (systemRulebookId == Guid.Empty) throw new ArgumentException("SystemRulebookId is required", nameof(systemRulebookId));
        if (userId == Guid.Empty) throw new ArgumentException("UserId is required", nameof(userId));

        var now = DateTime.UtcNow;
        return new WebbAuthoringSession
        {
            SystemRulebookId = systemRulebookId,
            OrganizationId = organizationId,
            UserId = userId,
            StartedAt = now,
            ExpiresAt = now.AddDays(7),
            TotalCostUsd = 0m
        };
    }

    public void RecordTurn(decimal turnCost, string? lastEmittedJson)
    {
        // Negative costs throw, so TotalCostUsd only grows. A null or empty JSON argument leaves
        // the previous LastEmittedJsonBlob in place: turns emitting A, nothing, then B leave B.
        if (turnCost < 0) throw new ArgumentException("turnCost cannot be negative", nameof(turnCost));
        TotalCostUsd += turnCost;
        if (!string.IsNullOrEmpty(lastEmittedJson))
        {
            LastEmittedJsonBlob = lastEmittedJson;
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void End()
    {
        // Repeat calls return early, so EndedAt keeps the time of the first End.
        if (EndedAt is not null) return;
        EndedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
