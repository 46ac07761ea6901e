/*
 * Works out which track nodes and edges to add when a straight segment is drawn between two world
 * points, given the existing nodes and edges. PlanDraw tests the cases in a fixed order and
 * returns at the first match: the start lands mid-span on an edge, the end snaps to a node, the
 * segment crosses an edge, the end lands mid-span on an edge, or else a plain segment. It only
 * returns specs in a DrawPlan and does not change the graph itself. FindNearestNode and
 * FindNodeById scan the node list linearly for every lookup.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Topology;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Determines what node/edge mutations to perform when drawing a track segment,
/// including auto-split at intersections (crossings and turnouts).
/// </summary>
public sealed class TrackPlacementService
{
    /// <summary>
    /// The plan never includes edges for the split pieces of an existing edge. For a crossing or
    /// turnout it reports only that edge's ID and the split position.
    /// </summary>
    public record DrawPlan
    {
        public List<NodeSpec> NodesToCreate { get; init; } = [];
        public List<EdgeSpec> EdgesToCreate { get; init; } = [];

        /// <summary>If the draw start snapped to an existing node, this is its ID.</summary>
        public Guid? StartSnapNodeId { get; init; }

        /// <summary>If the draw end snapped to an existing node, this is its ID.</summary>
        public Guid? EndSnapNodeId { get; init; }

        /// <summary>True if the new segment crosses an existing edge (should auto-split).</summary>
        public bool CrossingDetected { get; init; }
        /// <summary>
        /// Set only together with CrossingDetected, to the intersection point that
        /// SegmentsIntersect reports.
        /// </summary>
        public (double X, double Y)? CrossingPoint { get; init; }
        public Guid? CrossingEdgeId { get; init; }

        /// <summary>True if the new segment connects mid-span on an existing edge (turnout).</summary>
        public bool TurnoutDetected { get; init; }
        public Guid? TurnoutEdgeId { get; init; }
        /// <summary>
        /// Fraction along the existing edge, from its source (0) to its target (1), matching the
        /// interpolation used when a turnout node is placed. It is within 0.05–0.95 when the start
        /// lands on the edge, and within 0.1–0.9 when the end does.
        /// </summary>
        public double? TurnoutParameterT { get; init; }
    }

    public record NodeSpec(
        GraphNodeType NodeType,
        double X,
        double Y,
        string TrackClass,
        string? Name = null);

    /// <summary>
    /// Example: a start snapped to a node and a single new end node at index 0 give EdgeSpec(-1, 0,
    /// ...).
    /// </summary>
    public record EdgeSpec(
        int SourceNodeIndex,  // index into NodesToCreate (0-based), -1 for the start snap node, -2 for the end snap node
        int TargetNodeIndex,
        string GeometryType,
        string TrackClass);

    /// <summary>
    /// Plans the node/edge mutations for drawing a new track segment.
    /// Existing nodes/edges are checked for snap and crossing interactions.
    /// </summary>
    public DrawPlan PlanDraw(
        double startX,
        double startY,
        double endX,
        double endY,
        string trackClass,
        IReadOnlyList<GraphNodeDto> existingNodes,
        IReadOnlyList<GraphEdgeDto> existingEdges,
        double snapThreshold = 15)
    {
        var nodesToCreate = new List<NodeSpec>();
        var edgesToCreate = new List<EdgeSpec>();

        // Check start snap
        Guid? startSnap = FindNearestNode(startX, startY, existingNodes, snapThreshold);
        // The mid-span start check runs only when the start did not snap to a node. The first edge
        // in list order within the threshold wins, not the nearest one. Its early return skips the
        // end-snap and crossing checks. That plan holds only the end TrackEnd node and no edges,
        // so any connection to the turnout point has to come from the reported edge ID and t.
        if (startSnap is null)
        {
            // Check if start point lies ON an existing edge (T-turnout)
            foreach (var edge in existingEdges)
            {
                var source = FindNodeById(existingNodes, edge.SourceNodeId);
                var target = FindNodeById(existingNodes, edge.TargetNodeId);
                if (source is null || target is null) continue;

                var dist = TrackGeometry.PointToSegmentDistance(startX, startY,
                    source.WorldX, source.WorldY, target.WorldX, target.WorldY);
                if (dist < snapThreshold)
                {
                    var (_, _, t) = TrackGeometry.NearestPointOnSegment(startX, startY,
                        source.WorldX, source.WorldY, target.WorldX, target.WorldY);
                    // This excludes points close to the edge's own nodes. For example, on an edge
                    // 100 units long, a start 4 units along gives t = 0.04 and falls through to
                    // the later checks as a free start.
                    if (t > 0.05 && t < 0.95)
                    {
                        // T-junction: new segment starts on existing edge
                        nodesToCreate.Add(new NodeSpec(GraphNodeType.TrackEnd, endX, endY, trackClass));
                        return new DrawPlan
                        {
                            NodesToCreate = nodesToCreate,
                            EdgesToCreate = edgesToCreate,
                            TurnoutDetected = true,
                            TurnoutEdgeId = edge.Id,
                            TurnoutParameterT = t,
                        };
                    }
                }
            }
        }

        // Check end snap
        Guid? endSnap = FindNearestNode(endX, endY, existingNodes, snapThreshold);
        // An end snap takes priority over the crossing and end-turnout checks. The resulting
        // straight edge is therefore never split, even if it crosses other track.
        if (endSnap is not null)
        {
            // Create single edge: start → existing node
            if (startSnap is not null)
            {
                // Both ends snapped, so no nodes are created, only one edge between the two
                // existing nodes.
                edgesToCreate.Add(new EdgeSpec(-1, -2, "Straight", trackClass));
            }
            else
            {
                // The new start node is the first entry, so the edge refers to it as index 0.
                nodesToCreate.Add(new NodeSpec(GraphNodeType.TrackEnd, startX, startY, trackClass));
                edgesToCreate.Add(new EdgeSpec(0, -2, "Straight", trackClass));
            }

            return new DrawPlan
            {
                NodesToCreate = nodesToCreate,
                EdgesToCreate = edgesToCreate,
                StartSnapNodeId = startSnap,
                EndSnapNodeId = endSnap,
            };
        }

        // Check if the new segment crosses any existing edge
        foreach (var edge in existingEdges)
        {
            var source = FindNodeById(existingNodes, edge.SourceNodeId);
            var target = FindNodeById(existingNodes, edge.TargetNodeId);
            if (source is null || target is null) continue;

            if (TrackGeometry.SegmentsIntersect(startX, startY, endX, endY,
                source.WorldX, source.WorldY, target.WorldX, target.WorldY,
                out var ix, out var iy))
            {
                // Don't split at the new segment's endpoints
                bool atStart = TrackGeometry.IsPointNear(ix, iy, startX, startY, snapThreshold);
                // A crossing within snapThreshold of either new endpoint is ignored rather than
                // split. The loop then moves on, so only the first qualifying crossing in edge
                // order is handled.
                bool atEnd = TrackGeometry.IsPointNear(ix, iy, endX, endY, snapThreshold);
                if (atStart || atEnd) continue;

                // With an unsnapped start the nodes become [start 0, crossing 1, end 2] and the
                // edges 0→1 and 1→2. With a snapped start they become [crossing 0, end 1] and the
                // edges -1→0 and 0→1.
                int startRef = startSnap is not null ? -1 : 0;
                if (startSnap is null)
                    nodesToCreate.Add(new NodeSpec(GraphNodeType.TrackEnd, startX, startY, trackClass));

                // Crossing node
                nodesToCreate.Add(new NodeSpec(GraphNodeType.Crossing, ix, iy, trackClass, "Crossing"));
                // The crossing and end indices are read right after each Add, so they stay correct
                // whether or not a start node was inserted first.
                int crossingIdx = nodesToCreate.Count - 1;

                // End node
                nodesToCreate.Add(new NodeSpec(GraphNodeType.TrackEnd, endX, endY, trackClass));
                int endIdx = nodesToCreate.Count - 1;

                edgesToCreate.Add(new EdgeSpec(startRef, crossingIdx, "Straight", trackClass));
                edgesToCreate.Add(new EdgeSpec(crossingIdx, endIdx, "Straight", trackClass));

                return new DrawPlan
                {
                    NodesToCreate = nodesToCreate,
                    EdgesToCreate = edgesToCreate,
                    StartSnapNodeId = startSnap,
                    CrossingDetected = true,
                    CrossingPoint = (ix, iy),
                    CrossingEdgeId = edge.Id,
                };
            }
        }

        // Check if new endpoint lies on an existing edge (T-turnout)
        foreach (var edge in existingEdges)
        {
            var source = FindNodeById(existingNodes, edge.SourceNodeId);
            var target = FindNodeById(existingNodes, edge.TargetNodeId);
            if (source is null || target is null) continue;

            var dist = TrackGeometry.PointToSegmentDistance(endX, endY,
                source.WorldX, source.WorldY, target.WorldX, target.WorldY);
            if (dist < snapThreshold)
            {
                var (_, _, t) = TrackGeometry.NearestPointOnSegment(endX, endY,
                    source.WorldX, source.WorldY, target.WorldX, target.WorldY);
                // This range is narrower than the one used for the start, so an end near an edge's
                // node more often falls through to a plain segment.
                if (t > 0.1 && t < 0.9)
                {
                    // The turnout is placed at the projected point on the existing edge, not at
                    // the raw end point. For example, with source (0,0), target (100,0) and t =
                    // 0.4, the turnout goes at (40,0). No TrackEnd is created for the end, and the
                    // new edge stops at the turnout.
                    double ex = source.WorldX + t * (target.WorldX - source.WorldX);
                    double ey = source.WorldY + t * (target.WorldY - source.WorldY);

                    int startRef = startSnap is not null ? -1 : 0;
                    if (startSnap is null)
                        nodesToCreate.Add(new NodeSpec(GraphNodeType.TrackEnd, startX, startY, trackClass));

                    nodesToCreate.Add(new NodeSpec(GraphNodeType.Turnout, ex, ey, trackClass, "Turnout"));
                    int turnoutIdx = nodesToCreate.Count - 1;
                    edgesToCreate.Add(new EdgeSpec(startRef, turnoutIdx, "Straight", trackClass));

                    return new DrawPlan
                    {
                        NodesToCreate = nodesToCreate,
                        EdgesToCreate = edgesToCreate,
                        StartSnapNodeId = startSnap,
                        TurnoutDetected = true,
                        TurnoutEdgeId = edge.Id,
                        TurnoutParameterT = t,
                    };
                }
            }
        }

        // Simple segment: start → end
        int startRef2 = startSnap is not null ? -1 : 0;
        // Fallback when nothing snapped or intersected at the end. With an unsnapped start the
        // nodes are [start 0, end 1] with edge 0→1; with a snapped start they are [end 0] with
        // edge -1→0.
        if (startSnap is null)
            nodesToCreate.Add(new NodeSpec(GraphNodeType.TrackEnd, startX, startY, trackClass));
        nodesToCreate.Add(new NodeSpec(GraphNodeType.TrackEnd, endX, endY, trackClass));
        int endIdx2 = nodesToCreate.Count - 1;
        edgesToCreate.Add(new EdgeSpec(startRef2, endIdx2, "Straight", trackClass));

        return new DrawPlan
        {
            NodesToCreate = nodesToCreate,
            EdgesToCreate = edgesToCreate,
            StartSnapNodeId = startSnap,
        };
    }

    /// <summary>
    /// Starting minDist at the threshold with a strict comparison means a node exactly at the
    /// threshold distance never snaps. On equal distances the first node in the list is kept, and
    /// an empty list gives null.
    /// </summary>
    private static Guid? FindNearestNode(
        double x, double y, IReadOnlyList<GraphNodeDto> nodes, double threshold)
    {
        Guid? nearest = null;
        double minDist = threshold;
        foreach (var node in nodes)
        {
            var dist = TrackGeometry.Distance(x, y, node.WorldX, node.WorldY);
            if (dist < minDist)
            {
                minDist = dist;
                nearest = node.Id;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Returns the first node with a matching ID, or null. Callers skip any edge whose source or
    /// target is not found.
    /// </summary>
    private static GraphNodeDto? FindNodeById(IReadOnlyList<GraphNodeDto> nodes, Guid id)
    {
        foreach (var node in nodes)
        {
            if (node.Id == id) return node;
        }
        return null;
    }
}
