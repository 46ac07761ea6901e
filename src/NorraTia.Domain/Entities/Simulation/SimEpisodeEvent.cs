/*
 * Describes an event in one episode: its type, title and severity, and optionally the region,
 * commodity and mechanic it affects. Create copies its arguments into a new instance without
 * validating them.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEpisodeEvent
{
    public int Id { get; private set; }
    public int EpisodeId { get; private set; }
    public virtual SimEpisode Episode { get; private set; } = null!;

    public string EventType { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    /// <summary>
    /// Create stores the value as passed and does not clamp it to this range.
    /// </summary>
    public decimal ImpactSeverity { get; private set; } // 0 - 1.0
    public string? AffectedRegion { get; private set; }
    public string? AffectedCommodity { get; private set; }
    public string? ImpactMechanic { get; private set; }

    /// <summary>
    /// Private, so instances come from Create, which sets neither Id nor the Episode navigation.
    /// </summary>
    private SimEpisodeEvent() { }

    public static SimEpisodeEvent Create(
        int episodeId,
        string eventType,
        string title,
        decimal impactSeverity,
        string? description = null,
        string? affectedRegion = null,
        string? affectedCommodity = null,
        string? impactMechanic = null)
    {
        return new SimEpisodeEvent
        {
            EpisodeId = episodeId,
            EventType = eventType,
            Title = title,
            ImpactSeverity = impactSeverity,
            Description = description,
            AffectedRegion = affectedRegion,
            AffectedCommodity = affectedCommodity,
            ImpactMechanic = impactMechanic
        };
    }
}
