namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Era-themed challenge for a player role in the current episode.
/// </summary>
public sealed record EpisodeRoleChallengeDto
{
    public required string RoleType { get; init; }
    public required string ChallengeDescription { get; init; }
    /// <summary>
    /// The multiplier is a decimal rather than a double, so multiplying bonuses by it avoids binary
    /// rounding.
    /// </summary>
    public required decimal BonusMultiplier { get; init; }
    public required string Difficulty { get; init; }
}
