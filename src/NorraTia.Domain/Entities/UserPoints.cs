/*
 * Keeps a points tally for one user in one organization, with daily, weekly and monthly buckets
 * next to a lifetime total. AddPoints checks each bucket before adding and zeroes any whose period
 * has ended since its stored reset time. Until the next AddPoints or Reset call, a bucket
 * therefore still shows the period of its last add or reset.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// User gamification points
/// Tracks points earned for various actions
/// </summary>
public class UserPoints : BaseEntity, ITenantEntity
{
    public Guid UserId { get; private set; }
    public Guid OrganizationId { get; set; }

    // Points totals
    public int TotalPoints { get; private set; }
    public int DailyPoints { get; private set; }
    public int WeeklyPoints { get; private set; }
    public int MonthlyPoints { get; private set; }

    // Reset tracking
    public DateTime LastResetDaily { get; private set; }
    public DateTime LastResetWeekly { get; private set; }
    public DateTime LastResetMonthly { get; private set; }

    // Navigation
    public virtual Identity.ApplicationUser User { get; private set; } = null!;

    private UserPoints() { }

    public static UserPoints Create(Guid userId, Guid organizationId)
    {
        var now = DateTime.UtcNow;
        return new UserPoints
        {
            UserId = userId,
            OrganizationId = organizationId,
            TotalPoints = 0,
            DailyPoints = 0,
            WeeklyPoints = 0,
            MonthlyPoints = 0,
            LastResetDaily = now,
            LastResetWeekly = now,
            LastResetMonthly = now,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    public void AddPoints(int points)
    {
        if (points <= 0)
            throw new ArgumentException("Points must be positive", nameof(points));

        // One timestamp drives every period check and UpdatedAt, so all buckets test for a new
        // period against the same instant; the daily check compares calendar dates only.
        var now = DateTime.UtcNow;

        // Check if daily reset needed
        if (now.Date > LastResetDaily.Date)
        {
            DailyPoints = 0;
            LastResetDaily = now;
        }

        // Check if weekly reset needed (Monday reset)
        var weekStart = now.AddDays(-(int)now.DayOfWeek + (now.DayOfWeek == DayOfWeek.Sunday ? -6 : 1)).Date;
        // Both sides map a date to the Monday of its week. For a Wednesday the offset is -3 + 1 =
        // -2 days, and for a Sunday it is -0 - 6 = -6 days. The bucket resets once the current
        // week's Monday falls after the Monday of the last reset.
        if (weekStart > LastResetWeekly.AddDays(-(int)LastResetWeekly.DayOfWeek + (LastResetWeekly.DayOfWeek == DayOfWeek.Sunday ? -6 : 1)).Date)
        {
            WeeklyPoints = 0;
            LastResetWeekly = now;
        }

        // Check if monthly reset needed
        if (now.Year > LastResetMonthly.Year || (now.Year == LastResetMonthly.Year && now.Month > LastResetMonthly.Month))
        {
            // Comparing the year first and then the month zeroes this bucket on the first add in
            // any later month, including across a year boundary.
            MonthlyPoints = 0;
            LastResetMonthly = now;
        }

        // Add points
        TotalPoints += points;
        DailyPoints += points;
        WeeklyPoints += points;
        MonthlyPoints += points;
        UpdatedAt = now;
    }

    public void ResetDaily()
    {
        DailyPoints = 0;
        LastResetDaily = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ResetWeekly()
    {
        WeeklyPoints = 0;
        LastResetWeekly = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ResetMonthly()
    {
        MonthlyPoints = 0;
        LastResetMonthly = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
