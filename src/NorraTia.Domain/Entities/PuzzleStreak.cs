using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks consecutive daily completions (streak).
/// Incentivizes daily play with increasing rewards.
/// </summary>
public class PuzzleStreak : BaseEntity
{
    /// <summary>
    /// Gets the user ID for this streak record.
    /// </summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Gets the user who owns this streak.
    /// </summary>
    public virtual ApplicationUser User { get; private set; } = null!;

    /// <summary>
    /// Gets the current streak (consecutive days played).
    /// </summary>
    public int CurrentStreak { get; private set; }

    /// <summary>
    /// Gets the current streak start date.
    /// </summary>
    public DateTime? CurrentStreakStartDate { get; private set; }

    /// <summary>
    /// Gets the last completion date (UTC date).
    /// </summary>
    public DateTime? LastCompletionDate { get; private set; }

    /// <summary>
    /// Gets the best streak ever achieved.
    /// </summary>
    public int BestStreak { get; private set; }

    /// <summary>
    /// Gets the best streak start date.
    /// </summary>
    public DateTime? BestStreakStartDate { get; private set; }

    /// <summary>
    /// Gets the best streak end date.
    /// </summary>
    public DateTime? BestStreakEndDate { get; private set; }

    /// <summary>
    /// Gets the total number of puzzles completed.
    /// </summary>
    public int TotalPuzzlesCompleted { get; private set; }

    /// <summary>
    /// Gets the total points earned from daily puzzles.
    /// </summary>
    public int TotalPointsEarned { get; private set; }

    /// <summary>
    /// Gets the total time played in seconds.
    /// </summary>
    public int TotalTimePlayed { get; private set; }

    /// <summary>
    /// Gets the average score across all completions.
    /// </summary>
    public decimal? AverageScore { get; private set; }

    /// <summary>
    /// Gets the average completion time in seconds.
    /// </summary>
    public decimal? AverageCompletionTime { get; private set; }

    /// <summary>
    /// Gets whether this is a 7-day streak milestone.
    /// </summary>
    public bool Has7DayStreak { get; private set; }

    /// <summary>
    /// Gets whether this is a 30-day streak milestone.
    /// </summary>
    public bool Has30DayStreak { get; private set; }

    /// <summary>
    /// Gets whether this is a 100-day streak milestone.
    /// </summary>
    public bool Has100DayStreak { get; private set; }

    /// <summary>
    /// Gets whether this is a 365-day streak milestone.
    /// </summary>
    public bool Has365DayStreak { get; private set; }

    /// <summary>
    /// Gets the streak freeze available count.
    /// </summary>
    public int StreakFreezeCount { get; private set; }

    /// <summary>
    /// Gets the last time a streak freeze was used.
    /// </summary>
    public DateTime? LastStreakFreezeUsed { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private PuzzleStreak() { }

    /// <summary>
    /// Creates a new puzzle streak for a user.
    /// </summary>
    public static PuzzleStreak Create(Guid userId)
    {
        // A fresh record has null dates and null averages until the first RecordCompletion call.
        return new PuzzleStreak
        {
            UserId = userId,
            CurrentStreak = 0,
            BestStreak = 0,
            TotalPuzzlesCompleted = 0,
            TotalPointsEarned = 0,
            TotalTimePlayed = 0,
            StreakFreezeCount = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Records a completion and updates the streak.
    /// </summary>
    public void RecordCompletion(DateTime completionDate, int pointsEarned, int completionTimeSeconds)
    {
        // Only the date part is used, so two completions on the same calendar day count as one
        // streak day. The caller must pass a date in the same clock as the stored dates (UTC) for
        // day gaps to be right.
        var completionDateOnly = completionDate.Date;

        // Check if this continues the current streak
        if (LastCompletionDate.HasValue)
        {
            // The gap counts whole calendar days, for example last 3 Mar and now 5 Mar gives 2. A
            // completion dated before the last one gives a negative gap and falls through to the
            // reset branch.
            var daysSinceLastCompletion = (completionDateOnly - LastCompletionDate.Value.Date).Days;

            // A gap of exactly 2 means one missed day, which a freeze may cover; any larger gap
            // always resets.
            if (daysSinceLastCompletion == 1)
            {
                // Consecutive day - continue streak
                CurrentStreak++;
            }
            else if (daysSinceLastCompletion == 0)
            {
                // Same day (perhaps retrying) - don't increment streak
            }
            else if (daysSinceLastCompletion == 2 && BridgeMissedDay())
            {
                // With a freeze the streak grows by one for today only; the missed day itself is
                // not counted.
                CurrentStreak++;
            }
            else
            {
                // Streak broken - start new streak
                CheckAndUpdateBestStreak();
                // The old streak is saved into the best-streak fields before it is overwritten.
                CurrentStreak = 1;
                CurrentStreakStartDate = completionDateOnly;
            }
        }
        else
        {
            // First completion - start streak
            CurrentStreak = 1;
            CurrentStreakStartDate = completionDateOnly;
        }

        // Totals and averages grow on every call, including same-day repeats that leave the streak
        // unchanged, so a replay on the same day adds its points and time again.
        LastCompletionDate = completionDateOnly;
        TotalPuzzlesCompleted++;
        TotalPointsEarned += pointsEarned;
        TotalTimePlayed += completionTimeSeconds;

        // Update averages
        AverageScore = (decimal)TotalPointsEarned / TotalPuzzlesCompleted;
        // The divisor is at least 1 because the count was incremented above. For example, 250
        // points over 4 puzzles gives an average of 62.5.
        AverageCompletionTime = (decimal)TotalTimePlayed / TotalPuzzlesCompleted;

        // Update milestones
        UpdateMilestones();

        // Update best streak if current is higher
        if (CurrentStreak > BestStreak)
        {
            // An ongoing record keeps a null end date; CheckAndUpdateBestStreak fills it in only
            // when the streak later breaks.
            BestStreak = CurrentStreak;
            BestStreakStartDate = CurrentStreakStartDate;
            BestStreakEndDate = null; // Ongoing streak
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if the streak is still active (not broken).
    /// </summary>
    public bool IsStreakActive()
    {
        // Today or yesterday both count as active, since the player can still play today and keep
        // the streak going.
        if (!LastCompletionDate.HasValue || CurrentStreak == 0)
            return false;

        var daysSinceLastCompletion = (DateTime.UtcNow.Date - LastCompletionDate.Value.Date).Days;
        return daysSinceLastCompletion <= 1;
    }

    /// <summary>
    /// Checks if the streak is at risk (user missed today).
    /// </summary>
    public bool IsStreakAtRisk()
    {
        if (!LastCompletionDate.HasValue || CurrentStreak == 0)
            return false;

        var daysSinceLastCompletion = (DateTime.UtcNow.Date - LastCompletionDate.Value.Date).Days;
        // True only when the last completion was exactly yesterday; a longer gap means the streak
        // is already lost rather than at risk.
        return daysSinceLastCompletion == 1; // Yesterday but not today
    }

    /// <summary>
    /// Adds streak freezes to the user's account.
    /// </summary>
    public void AddStreakFreezes(int count)
    {
        // The count is not validated, so a negative value lowers the freezes and may leave the
        // balance below zero.
        StreakFreezeCount += count;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if the current streak has expired and breaks it if needed.
    /// Call this before displaying streak or allowing puzzle play.
    /// </summary>
    /// <returns>True if streak was broken, false otherwise</returns>
    public bool CheckAndBreakStreakIfExpired()
    {
        if (!LastCompletionDate.HasValue || CurrentStreak == 0)
            return false;

        // Measured from today's UTC date, so a gap of 2 means yesterday was missed and the freeze
        // is still possible.
        var daysSinceLastCompletion = (DateTime.UtcNow.Date - LastCompletionDate.Value.Date).Days;

        // If more than 1 day has passed (missed a day)
        if (daysSinceLastCompletion > 1)
        {
            // Try to use streak freeze if available and within window; a freeze already spent on
            // this gap still covers it when checked again.
            if (daysSinceLastCompletion == 2 && BridgeMissedDay())
            {
                // The freeze is spent but LastCompletionDate is not moved. A later
                // RecordCompletion that sees the same 2-day gap treats it as already covered.
                // Don't break streak, just use the freeze
                return false;
            }

            // Break the streak
            CheckAndUpdateBestStreak();
            // A broken streak is set to 0 here, unlike RecordCompletion, which restarts at 1
            // because a completion is also being counted.
            CurrentStreak = 0;
            CurrentStreakStartDate = null;
            UpdatedAt = DateTime.UtcNow;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Calculates the streak multiplier for bonus points.
    /// </summary>
    public decimal GetStreakMultiplier()
    {
        // 0.1x bonus per streak day, capped at 2.0x in total
        decimal bonus = Math.Min(CurrentStreak * 0.10m, 1.0m);
        // Each streak day adds 0.10 to the bonus, up to 1.0. For example a 4-day streak gives
        // 1.4x, and 10 days or more give 2.0x.
        return 1.0m + bonus;
    }

    /// <summary>
    /// Gets milestones achieved with this completion.
    /// </summary>
    public List<int> GetNewlyAchievedMilestones(int previousStreak)
    {
        // Pass the streak value read before RecordCompletion. Only thresholds crossed since then
        // are returned, and after a reset the list is always empty.
        var milestones = new List<int>();

        if (CurrentStreak >= 7 && previousStreak < 7)
            milestones.Add(7);
        if (CurrentStreak >= 30 && previousStreak < 30)
            milestones.Add(30);
        if (CurrentStreak >= 100 && previousStreak < 100)
            milestones.Add(100);
        if (CurrentStreak >= 365 && previousStreak < 365)
            milestones.Add(365);

        return milestones;
    }

    /// <summary>
    /// Checks if a streak freeze can be used (within 2-day window).
    /// </summary>
    private bool CanUseStreakFreeze()
    {
        // A freeze needs a positive balance and at least 7 calendar days since the last one. For
        // example, a freeze used on 1 Mar is available again from 8 Mar.
        if (StreakFreezeCount <= 0)
            return false;

        // Can only use streak freeze once per week
        if (LastStreakFreezeUsed.HasValue)
        {
            var daysSinceLastUse = (DateTime.UtcNow.Date - LastStreakFreezeUsed.Value.Date).Days;
            if (daysSinceLastUse < 7)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Bridges the one missed day after LastCompletionDate with a freeze: one already spent on
    /// this gap covers it, otherwise a new one is used if allowed.
    /// </summary>
    private bool BridgeMissedDay()
    {
        if (LastStreakFreezeUsed.HasValue && LastStreakFreezeUsed.Value.Date > LastCompletionDate!.Value.Date)
            return true;
        if (!CanUseStreakFreeze())
            return false;
        UseStreakFreeze();
        return true;
    }

    /// <summary>
    /// Uses a streak freeze to protect the streak.
    /// </summary>
    private void UseStreakFreeze()
    {
        // Only the date is stored, so the 7-day cooldown is counted in whole UTC days.
        StreakFreezeCount--;
        LastStreakFreezeUsed = DateTime.UtcNow.Date;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks and updates best streak if current is higher.
    /// </summary>
    private void CheckAndUpdateBestStreak()
    {
        // The end date is the last completed day of the streak being closed, which
        // RecordCompletion leaves null while a streak is running.
        if (CurrentStreak > BestStreak)
        {
            BestStreak = CurrentStreak;
            BestStreakStartDate = CurrentStreakStartDate;
            BestStreakEndDate = LastCompletionDate;
        }
        else if (CurrentStreak == BestStreak && BestStreakEndDate == null && BestStreakStartDate == CurrentStreakStartDate)
        {
            BestStreakEndDate = LastCompletionDate;
        }
    }

    /// <summary>
    /// Updates milestone achievements.
    /// </summary>
    private void UpdateMilestones()
    {
        // Milestone flags are only ever set, never cleared, so they keep a record of the best
        // level reached even after the streak breaks.
        if (CurrentStreak >= 7 && !Has7DayStreak)
        {
            Has7DayStreak = true;
        }
        if (CurrentStreak >= 30 && !Has30DayStreak)
        {
            Has30DayStreak = true;
        }
        if (CurrentStreak >= 100 && !Has100DayStreak)
        {
            Has100DayStreak = true;
        }
        if (CurrentStreak >= 365 && !Has365DayStreak)
        {
            Has365DayStreak = true;
        }
    }
}
