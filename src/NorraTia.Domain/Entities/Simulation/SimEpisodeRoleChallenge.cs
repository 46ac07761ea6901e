/*
 * Attaches a challenge for one role type to an episode, with a bonus multiplier and a difficulty
 * label. Create defaults the multiplier to 1.0 and the difficulty to "Normal", matching the
 * property initialisers, and performs no checks.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEpisodeRoleChallenge
{
    public int Id { get; private set; }
    public int EpisodeId { get; private set; }
    public virtual SimEpisode Episode { get; private set; } = null!;

    public string RoleType { get; private set; } = string.Empty; // Engineer, Conductor, Dispatcher, Yardmaster
    public string ChallengeDescription { get; private set; } = string.Empty;
    public decimal BonusMultiplier { get; private set; } = 1.0m;
    /// <summary>
    /// Free text; no set of allowed values is enforced here.
    /// </summary>
    public string Difficulty { get; private set; } = "Normal";

    private SimEpisodeRoleChallenge() { }

    public static SimEpisodeRoleChallenge Create(int episodeId, string roleType, string challengeDescription, decimal bonusMultiplier = 1.0m, string difficulty = "Normal")
    {
        return new SimEpisodeRoleChallenge
        {
            EpisodeId = episodeId,
            RoleType = roleType,
            ChallengeDescription = challengeDescription,
            BonusMultiplier = bonusMultiplier,
            Difficulty = difficulty
        };
    }
}
