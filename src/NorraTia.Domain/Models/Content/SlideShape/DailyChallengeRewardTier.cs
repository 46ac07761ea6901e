namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// Reward tier of a daily challenge.
/// </summary>
public enum DailyChallengeRewardTier
{

}
