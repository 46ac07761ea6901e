namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// Scope of a daily challenge leaderboard.
/// </summary>
public enum DailyChallengeLeaderboardScope
{

}
