/*
 * Follows the links that OperationsNodeBinder.Bind writes: an industry's BlockId names a graph
 * node, and a location is found by matching its GraphNodeId to that node, skipping soft-deleted
 * rows on both sides.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.Operations;

public static class IndustryLocationResolver
{
    public static Guid? ResolveNodeId(Guid industryId, IReadOnlyCollection<LayoutIndustry> industries)
    {
        ArgumentNullException.ThrowIfNull(industries);
        var industry = industries.FirstOrDefault(i => i.Id == industryId && i.DeletedAt is null);
        return industry?.BlockId;
    }

    public static OperationsLocation? ResolveLocation(
        Guid industryId,
        IReadOnlyCollection<LayoutIndustry> industries,
        IReadOnlyCollection<OperationsLocation> locations)
    {
        ArgumentNullException.ThrowIfNull(locations);
        var nodeId = ResolveNodeId(industryId, industries);
        // The result is null when the industry is missing, deleted or unbound.
        if (nodeId is null) return null;
        return locations.FirstOrDefault(l => l.GraphNodeId == nodeId && l.DeletedAt is null);
    }
}
