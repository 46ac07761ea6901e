/*
 * Tracks one user's run of consecutive active days. Create starts every counter at zero. Each
 * later activity is recorded by calling either ExtendStreak or ResetStreak. Both count the day in
 * TotalActiveDays and stamp LastActivityDate and UpdatedAt.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// LearningStreak entity for tracking daily learning engagement.
/// Builds habit formation and retention through consecutive day tracking.
/// </summary>
public class LearningStreak : BaseEntity
{
    public Guid UserId { get; private set; }
    public int CurrentStreak { get; private set; }
    public int LongestStreak { get; private set; }
    public DateTime? LastActivityDate { get; private set; }
    public int TotalActiveDays { get; private set; }
    public int StreakBreaks { get; private set; }

    private LearningStreak() { }

    public static LearningStreak Create(Guid userId)
    {
        return new LearningStreak
        {
            UserId = userId,
            CurrentStreak = 0,
            LongestStreak = 0,
            TotalActiveDays = 0,
            StreakBreaks = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Neither method compares the current time with LastActivityDate, so the caller decides
    /// whether a day continues the run. For example, current 4 and longest 4 become 5 and 5.
    /// </summary>
    public void ExtendStreak()
    {
        CurrentStreak++;
        TotalActiveDays++;
        LastActivityDate = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;

        if (CurrentStreak > LongestStreak)
        {
            LongestStreak = CurrentStreak;
        }
    }

    /// <summary>
    /// A break still counts as an active day. The run restarts at 1, not 0, and LongestStreak keeps
    /// its earlier best.
    /// </summary>
    public void ResetStreak()
    {
        CurrentStreak = 1; // Start new streak
        StreakBreaks++;
        TotalActiveDays++;
        LastActivityDate = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
