/*
 * One row of an operator leaderboard: a user's rank alongside points, level, skill level,
 * completed sessions, current and longest streaks, last session time, and a certification summary
 * with count, highest level and top certification name.
 */
namespace NorraTia.Application.DTOs;

public class OperatorLeaderboardEntryDto
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? PreferredRole { get; set; }
    public int Rank { get; set; }
    public int TotalPoints { get; set; }
    public int CurrentLevel { get; set; }
    public int SkillLevel { get; set; }
    public int TotalSessionsCompleted { get; set; }
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    public DateTime? LastSessionDate { get; set; }
    public int CertificationCount { get; set; }
    public int HighestCertificationLevel { get; set; }
    public string? TopCertification { get; set; }
}
