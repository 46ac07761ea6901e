using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks when a user reveals a hint.
/// Hints reveal progressively more information about the solution.
/// </summary>
public class PuzzleHintUsage : BaseEntity
{
    /// <summary>
    /// Gets the attempt ID during which the hint was used.
    /// </summary>
    public Guid AttemptId { get; private set; }

    /// <summary>
    /// Gets the attempt during which the hint was used.
    /// </summary>
    public virtual DailyPuzzleAttempt Attempt { get; private set; } = null!;

    /// <summary>
    /// Gets the hint ID that was revealed.
    /// </summary>
    public Guid HintId { get; private set; }

    /// <summary>
    /// Gets the hint that was revealed.
    /// </summary>
    public virtual PuzzleHint Hint { get; private set; } = null!;

    /// <summary>
    /// Gets the user ID who revealed the hint.
    /// </summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Gets the user who revealed the hint.
    /// </summary>
    public virtual ApplicationUser User { get; private set; } = null!;

    /// <summary>
    /// Gets the timestamp when the hint was revealed.
    /// </summary>
    public DateTime UsedAt { get; private set; }

    /// <summary>
    /// Gets the points deducted for revealing the hint.
    /// </summary>
    public int PointsDeducted { get; private set; }

    /// <summary>
    /// Gets the move number when the hint was revealed (timing analysis).
    /// </summary>
    public int? MoveNumberWhenUsed { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private PuzzleHintUsage() { }

    /// <summary>
    /// Creates a new hint usage record.
    /// </summary>
    public static PuzzleHintUsage Create(
        Guid attemptId,
        Guid hintId,
        Guid userId,
        int pointsDeducted,
        int? moveNumberWhenUsed = null)
    {
        // No argument is validated, and PointsDeducted is stored as passed rather than read from
        // the hint's HintCost, so the caller decides the deduction. UsedAt and CreatedAt come from
        // separate UtcNow reads.
        return new PuzzleHintUsage
        {
            AttemptId = attemptId,
            HintId = hintId,
            UserId = userId,
            UsedAt = DateTime.UtcNow,
            PointsDeducted = pointsDeducted,
            MoveNumberWhenUsed = moveNumberWhenUsed,
            CreatedAt = DateTime.UtcNow
        };
    }
}
