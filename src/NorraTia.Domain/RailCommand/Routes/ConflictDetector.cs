namespace NorraTia.Domain.RailCommand.Routes;

/// <summary>
/// Two routes conflict when they share any node (turnout or block).
/// </summary>
public sealed class ConflictDetector
{
    public ConflictDetectionResult DetectConflicts(IReadOnlyList<Guid> existingNodes, IReadOnlyList<Guid> proposedNodes)
    {
        var existing = new HashSet<Guid>(existingNodes);
        return new ConflictDetectionResult(proposedNodes.Where(existing.Contains).Distinct().ToList());
    }
}

/// <summary>
/// The nodes a proposed route shares with an existing one, in the proposed route's order.
/// </summary>
public sealed record ConflictDetectionResult(IReadOnlyList<Guid> SharedNodeIds)
{
    public bool HasConflicts => SharedNodeIds.Count > 0;
}
