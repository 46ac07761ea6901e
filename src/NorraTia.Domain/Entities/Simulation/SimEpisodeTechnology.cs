/*
 * Marks one technology, identified by category and key, as available or not in an episode, and
 * records whether it first appears there. Create defaults to available and not new, takes an
 * optional display name, and validates nothing.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEpisodeTechnology
{
    public int Id { get; private set; }
    public int EpisodeId { get; private set; }
    public virtual SimEpisode Episode { get; private set; } = null!;

    public string Category { get; private set; } = string.Empty; // Locomotives, Freight Cars, Track Equipment, Safety Systems, Dispatching
    /// <summary>
    /// Free text; uniqueness per episode is not enforced here.
    /// </summary>
    public string TechnologyKey { get; private set; } = string.Empty;
    public string? DisplayName { get; private set; }
    public bool IsAvailable { get; private set; } = true;
    public bool IsNewThisEpisode { get; private set; } = false;

    private SimEpisodeTechnology() { }

    public static SimEpisodeTechnology Create(int episodeId, string category, string technologyKey, bool isAvailable = true, bool isNewThisEpisode = false, string? displayName = null)
    {
        return new SimEpisodeTechnology
        {
            EpisodeId = episodeId,
            Category = category,
            TechnologyKey = technologyKey,
            IsAvailable = isAvailable,
            IsNewThisEpisode = isNewThisEpisode,
            DisplayName = displayName
        };
    }
}
