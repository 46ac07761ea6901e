using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A review queue for roster reconciliation: a prototype judged a possible
/// duplicate of an already-existing one is recorded here for review instead
/// of being merged automatically.
/// </summary>
public class PrototypeMergeReview : BaseEntity
{
    public const string PendingStatus = "Pending";
    public const string ResolvedStatus = "Resolved";

    public Guid LoserPrototypeId { get; private set; }

    public Guid WinnerPrototypeId { get; private set; }

    /// <summary>
    /// Machine-stable reason code; the UI maps code → phrasing.
    /// </summary>
    public string? Reason { get; private set; }

    /// <summary>
    /// Lifecycle status — <c>"Pending"</c> until resolved, then
    /// <c>"Resolved"</c>.
    /// </summary>
    public string Status { get; private set; } = "Pending";

    public string? ResolvedBy { get; private set; }

    public DateTime? ResolvedAt { get; private set; }

    private PrototypeMergeReview() { }

    /// <summary>
    /// A new review is always Pending. The loser and winner ids are not checked against each other,
    /// so both can be the same prototype.
    /// </summary>
    public static PrototypeMergeReview Create(
        Guid loserId,
        Guid winnerId,
        string? reason)
    {
        return new PrototypeMergeReview
        {
            LoserPrototypeId = loserId,
            WinnerPrototypeId = winnerId,
            Reason = reason?.Trim(),
            Status = PendingStatus,
        };
    }

    /// <summary>
    /// No check on the current status, so resolving twice overwrites ResolvedBy and ResolvedAt.
    /// Nothing here merges or deletes either prototype.
    /// </summary>
    public void Resolve(string resolvedBy)
    {
        Status = ResolvedStatus;
        ResolvedBy = resolvedBy;
        ResolvedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
