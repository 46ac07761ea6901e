/*
 * Holds one user's operations-game progress, including sessions, points, streaks, level and
 * favorites. CompleteSession is the main update and derives the streaks and level from the stored
 * last-session date and point total, while the other methods each set a field and stamp UpdatedAt.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Operations game profile tracking layout ownership, sessions, and progression
/// </summary>
public class UserOperationsProfile : BaseEntity
{
    public Guid UserId { get; private set; }
    public virtual ApplicationUser User { get; private set; } = null!;

    public string? PreferredRole { get; private set; }
    public int SkillLevel { get; private set; } = 1;
    public int TotalSessionsCompleted { get; private set; }
    public int CurrentStreak { get; private set; }
    public int LongestStreak { get; private set; }
    public DateTime? LastSessionDate { get; private set; }
    public int CurrentLevel { get; private set; } = 1;
    public int TotalPoints { get; private set; }
    public Guid? FavoriteLayoutId { get; private set; }
    public string? FavoriteEra { get; private set; }
    public string? FavoriteRailroad { get; private set; }

    // JSON serialized
    public string? Preferences { get; private set; }
    public string? Achievements { get; private set; }
    public string? Statistics { get; private set; }

    private UserOperationsProfile() { }

    public static UserOperationsProfile Create(Guid userId)
    {
        return new UserOperationsProfile
        {
            UserId = userId,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdatePreferredRole(string role)
    {
        PreferredRole = role;
        UpdatedAt = DateTime.UtcNow;
    }

    public void CompleteSession(int pointsEarned = 0)
    {
        TotalSessionsCompleted++;
        // Points are added before the level is recomputed below as 1 + TotalPoints / 1000 with
        // integer division, so 2500 points gives level 3.
        TotalPoints += pointsEarned;

        var today = DateTime.UtcNow.Date;
        if (LastSessionDate.HasValue)
        {
            // Suppose the last session was yesterday with CurrentStreak 4: this session makes it
            // 5. A three-day gap resets it to 1, and a second session on the same day leaves it at
            // 4. A first-ever session sets both streaks to 1.
            var daysSinceLastSession = (today - LastSessionDate.Value.Date).Days;
            if (daysSinceLastSession == 1)
            {
                CurrentStreak++;
                if (CurrentStreak > LongestStreak)
                    LongestStreak = CurrentStreak;
            }
            else if (daysSinceLastSession > 1)
            {
                CurrentStreak = 1;
            }
        }
        else
        {
            CurrentStreak = 1;
            LongestStreak = 1;
        }

        // The full time is stored, but the streak math uses only the Date part, so sessions at
        // 23:59 and 00:01 on the next day count as consecutive days.
        LastSessionDate = DateTime.UtcNow;

        // Level up every 1000 points
        CurrentLevel = 1 + (TotalPoints / 1000);

        UpdatedAt = DateTime.UtcNow;
    }

    public void IncreaseSkillLevel()
    {
        // SkillLevel stops at 10; a call at that cap changes nothing, not even UpdatedAt.
        if (SkillLevel < 10)
        {
            SkillLevel++;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void SetFavoriteLayout(Guid layoutId)
    {
        FavoriteLayoutId = layoutId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePreferences(string? era, string? railroad)
    {
        FavoriteEra = era;
        FavoriteRailroad = railroad;
        UpdatedAt = DateTime.UtcNow;
    }
}
