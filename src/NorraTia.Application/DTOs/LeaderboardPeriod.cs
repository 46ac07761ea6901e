namespace NorraTia.Application.DTOs;

/// <summary>
/// Period for leaderboard calculations
/// </summary>
public enum LeaderboardPeriod
{
    /// <summary>
    /// AllTime is 0, so an unset period defaults to all time.
    /// </summary>
    AllTime = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3
}
