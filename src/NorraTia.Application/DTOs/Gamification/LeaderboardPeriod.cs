namespace NorraTia.Application.DTOs.Gamification;

/// <summary>
/// Period for leaderboard calculations
/// </summary>
public enum LeaderboardPeriod
{
    /// <summary>
    /// Same members and values as DTOs.LeaderboardPeriod; the two types do not convert implicitly.
    /// </summary>
    AllTime = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3
}
