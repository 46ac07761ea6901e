using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Shared.Models.Layout;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Converts a JMRI/Java Model Railroad Interface (.jmri) layout into the graph
/// structure (LayoutGraphNode/Edge).
///
/// Mapping (data-only — no schema change):
/// - Nodes: Points → BUMPER_STOP/POINT/ANCHOR by point type, Turnouts → TURNOUT,
///   LevelXings → CROSSING, Turntables → TURNTABLE. Coordinates are taken
///   as-is as (X, Y).
/// - Edges: TrackSegments. Arc when Style is Curve OR ArcAngle is set,
///   otherwise Straight. The segment's block reference is not carried over.
/// </summary>
public class JmriToGraphConverter
{    
    /// <summary>
    /// Converts a JMRI layout into graph nodes and edges for the given layout.
    /// </summary>
    /// <param name="jmriLayout">The parsed JMRI layout to convert.</param>
    /// <param name="layoutId">The layout (pack) these nodes/edges belong to.</param>
    /// <param name="organizationId">The owning tenant.</param>
    /// <returns>The graph plus non-fatal warnings (e.g. unresolvable
    /// track-segment connections).</returns>
    public (List<LayoutGraphNode> Nodes, List<LayoutGraphEdge> Edges, List<string> Warnings) Convert(
        JmriLayout jmriLayout, Guid layoutId, Guid organizationId)
    {
        var nodes = new List<LayoutGraphNode>();
        var edges = new List<LayoutGraphEdge>();
        var warnings = new List<string>();

        // JMRI element id → graph node guid, consumed by the TrackSegment pass below.
        var jmriIdToNodeId = new Dictionary<string, Guid>(StringComparer.Ordinal);

        // Points → nodes.
        foreach (var point in jmriLayout.Points)
        {
            // Unrecognised point types fall back to BUMPER_STOP rather than being dropped, so
            // every point still gets a node that segments can connect to.
            var nodeType = point.Type switch
            {
                PointType.END_BUMPER => GraphNodeType.BUMPER_STOP,
                PointType.EDGE_CONNECTOR => GraphNodeType.POINT,
                PointType.ANCHOR => GraphNodeType.ANCHOR,
                _ => GraphNodeType.BUMPER_STOP
            };

            // The fallback name counts every node added so far across all passes, so a blank-id
            // point that is the third node overall becomes "Point-3".
            var name = !string.IsNullOrWhiteSpace(point.Id) ? point.Id : $"Point-{nodes.Count + 1}";

            var node = LayoutGraphNode.Create(
                layoutId, organizationId, name, nodeType, 0, 0,
                point.Position.X,
                point.Position.Y,
                0);

            nodes.Add(node);
            // Later passes overwrite earlier entries with the same id, so a turnout sharing a
            // point's id captures the segments that name it while the point's node stays
            // unconnected.
            if (!string.IsNullOrWhiteSpace(point.Id))
                jmriIdToNodeId[point.Id] = node.Id;
        }

        // Turnouts → nodes. TurnoutName drives the node name when present,
        // then the element id.
        foreach (var turnout in jmriLayout.Turnouts)
        {
            // The node name prefers TurnoutName, but the lookup key below is still the element id,
            // because segments connect by element id.
            var name = !string.IsNullOrWhiteSpace(turnout.TurnoutName)
                ? turnout.TurnoutName
                : !string.IsNullOrWhiteSpace(turnout.Id)
                    ? turnout.Id
                    : $"Turnout-{nodes.Count + 1}";

            var node = LayoutGraphNode.Create(
                layoutId, organizationId, name, GraphNodeType.TURNOUT, 0, 0,
                turnout.Center.X,
                turnout.Center.Y,
                0);

            nodes.Add(node);
            jmriIdToNodeId[turnout.Id] = node.Id;
        }

        // LevelXings → nodes (CROSSING).
        foreach (var crossing in jmriLayout.LevelCrossings)
        {
            var name = !string.IsNullOrWhiteSpace(crossing.Id) ? crossing.Id : $"Crossing-{nodes.Count + 1}";

            var node = LayoutGraphNode.Create(
                layoutId, organizationId, name, GraphNodeType.CROSSING, 0, 0,
                crossing.Center.X,
                crossing.Center.Y,
                0);

            nodes.Add(node);
            jmriIdToNodeId[crossing.Id] = node.Id;
        }

        // Turntables → nodes (TURNTABLE), placed at their center.
        foreach (var turntable in jmriLayout.Turntables)
        {
            var name = !string.IsNullOrWhiteSpace(turntable.Id)
                ? turntable.Id
                : $"Turntable-{nodes.Count + 1}";

            var node = LayoutGraphNode.Create(
                layoutId, organizationId, name, GraphNodeType.TURNTABLE, 0, 0,
                turntable.Center.X,
                turntable.Center.Y,
                0);

            nodes.Add(node);
            jmriIdToNodeId[turntable.Id] = node.Id;
        }

        // TrackSegments → edges. Arc when Style is Curve OR ArcAngle is set,
        // otherwise Straight.
        foreach (var segment in jmriLayout.TrackSegments)
        {
            // A segment with an unresolved end is skipped with a warning instead of failing the
            // import, so the returned edge list can be shorter than the segment list.
            if (!jmriIdToNodeId.TryGetValue(segment.Connect1Name, out var sourceNodeId))
            {
                warnings.Add($"TrackSegment '{segment.Id}' references unknown source element '{segment.Connect1Name}'");
                continue;
            }
            if (!jmriIdToNodeId.TryGetValue(segment.Connect2Name, out var targetNodeId))
            {
                warnings.Add($"TrackSegment '{segment.Id}' references unknown target element '{segment.Connect2Name}'");
                continue;
            }
            // Two connect names can resolve to the same node when ids collide across element
            // kinds; a self-loop edge is never emitted.
            if (sourceNodeId == targetNodeId)
            {
                warnings.Add($"TrackSegment '{segment.Id}' connects element to itself ('{segment.Connect1Name}'), skipping");
                continue;
            }

            // Only a Straight style with no arc angle gives "Straight"; any arc angle, including
            // zero, makes the edge an Arc.
            var edgeType = (segment.Style == TrackStyle.LINE && segment.ArcAngle is null)
                ? "Straight"
                : "Arc";

            // TrackClass is only "Main" or "Siding" here; the topology builder later treats "Main"
            // as a turnout's Normal route and "Siding" as Reverse.
            var edge = LayoutGraphEdge.Create(
                layoutId, organizationId, sourceNodeId, targetNodeId,
                edgeType,
                segment.Mainline ? "Main" : "Siding",
                null,
                null);

            edges.Add(edge);
        }

        return (nodes, edges, warnings);
    }
}
