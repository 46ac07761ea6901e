namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Carries the deleted node and edge ids plus the post-mutation node and edge counts of a
/// topology change.
/// </summary>
public sealed class TopologyChangedEventPayload
{
    /// <summary>
    /// Empty lists, not null, when a change removed nothing.
    /// </summary>
    public List<Guid> RemovedNodeIds { get; init; } = new();
    public List<Guid> RemovedEdgeIds { get; init; } = new();
    /// <summary>
    /// Counts after the mutation, so they already exclude the removed ids.
    /// </summary>
    public int NodeCount { get; init; }
    public int EdgeCount { get; init; }

    /// <summary>
    /// The total topology-mutation count at publish time. Null means the counter was not read.
    /// </summary>
    public long? GraphVersion { get; init; }
}
