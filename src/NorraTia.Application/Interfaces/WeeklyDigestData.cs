/*
 * Mutable per-user weekly summary that pairs this week's counts with running totals, streak and
 * points; UserName defaults to empty, and numbers default to zero.
 */
namespace NorraTia.Application.Interfaces;

public class WeeklyDigestData
{
    public string UserName { get; set; } = string.Empty;
    public int ItemsAddedThisWeek { get; set; }
    public int TotalItems { get; set; }
    public int PhotosAddedThisWeek { get; set; }
    public int PointsEarnedThisWeek { get; set; }
    public int TotalPoints { get; set; }
    public int CurrentStreak { get; set; }
    public int AchievementsUnlockedThisWeek { get; set; }
    public int WiresPostedThisWeek { get; set; }
}
