namespace NorraTia.Domain.Enums;

/// <summary>
/// Period of a puzzle leaderboard.
/// </summary>
public enum LeaderboardType
{

}
