/*
 * Turns a track graph of nodes and edges into a CTC panel: a list of cells on an integer (Col,
 * Row) grid, plus warnings. Generate builds an adjacency map and walks a primary mainline along
 * Main-class edges. It may find a second parallel mainline, spaces mainline nodes three columns
 * apart, and draws the mainline rows and crossovers. It then visits each Junction on the primary
 * path and places yards, staging, sidings, industry spurs and exit stubs, alternating above and
 * below. Every placement helper shares the same cells list and occupied set; finally all rows are
 * shifted so the topmost used row becomes 0.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Auto-generates a CTC panel layout from a track graph (nodes + edges).
/// Pure C# logic — no Blazor, EF Core, or I/O.
///
/// Every geometric concept uses (Col, Row) integer indices — no pixel values.
/// </summary>
public sealed class CtcPanelGenerator
{
    /// <summary>
    /// Used three ways: as the column step between consecutive mainline nodes, as the primary row
    /// (Row 3) when a second mainline exists, and as the width in cells of each yard track.
    /// </summary>
    private const int ControlPointSpacing = 3;          // exactly 3 cols between any two control features
    private const int LegacyAboveRow = 0;               // ABOVE branches (preferred)
    /// <summary>
    /// Row of the primary mainline when there is no second mainline, and row of the second mainline
    /// when there is one.
    /// </summary>
    private const int LegacyMainlineRow = 1;            // Mainline — first mainline track
    private const int LegacyBelowRow = 2;               // BELOW branches
    /// <summary>
    /// A label of n characters reserves ceil(n / 3) cells to the right of its track cell; for
    /// example, 7 characters reserve 3 cells.
    /// </summary>
    private const int CharsPerCell = 3;                 // 3 chars per cell for label estimation
    /// <summary>
    /// Up to 8 tracks are drawn as a yard grid. A larger group becomes a single annotation cell and
    /// adds a warning.
    /// </summary>
    private const int MaxExpandedYardTracks = 8;        // larger yards are rendered as an annotation

    // ── Public entry point ────────────────────────────────────────────────

    /// <summary>
    /// Layout graph onto a (Col, Row) integer grid.
    /// Pure data transform — no pixel values.
    /// Returns a PanelSpec with cells in deterministic placement order.
    /// </summary>
    public PanelSpec Generate(
        IReadOnlyList<GraphNodeDto> nodes,
        IReadOnlyList<GraphEdgeDto> edges,
        CtcEraStyle era,
        Guid? breakPointNodeId = null)
    {
        // Only null lists are rejected here. An empty edge list is valid and leads to the X-sorted
        // fallback path below.
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);

        var warnings = new List<string>();

        // An empty graph returns a 0×0 panel with no cells and no warnings.
        if (nodes.Count == 0)
            return new PanelSpec(0, 0, new List<CellSpec>(), warnings);

        // ── Build adjacency ──────────────────────────────────────────────
        var nodeIndex = nodes.ToDictionary(n => n.Id);
        // The ToDictionary call above throws on duplicate node ids. The adjacency map has an entry
        // for every node, including nodes without edges.
        var adjacency = BuildAdjacencyWithEdges(nodes, edges);

        // ── Determine break point and walk mainline ──────────────────────
        var mainlinePath = WalkMainline(nodes, edges, adjacency, nodeIndex, breakPointNodeId);

        // WalkMainline returns an empty path only when no break point is given and no edge is
        // Main-class. In that case every node goes on one line, ordered by WorldX.
        if (mainlinePath.Count == 0)
        {
            // Fallback: sort by X and take all nodes
            mainlinePath = nodes.OrderBy(n => n.WorldX).Select(n => n.Id).ToList();
        }

        // ── Detect parallel mainline tracks ──────────────────────────────
        var parallel = DetectParallelMainlines(mainlinePath, edges, adjacency);
        // The only warning raised here is for Main-class nodes off the primary path that the
        // secondary walk did not reach.
        if (parallel.Warning is not null)
            warnings.Add(parallel.Warning);

        // DetectParallelMainlines returns a secondary path only when it has at least two nodes;
        // otherwise this list is empty.
        var secondaryPath = parallel.SecondaryPath;
        var hasAlternate = secondaryPath.Count > 0;
        // With a second mainline the rows are: 0 for secondary detection, 1 for the secondary
        // track, 2 for crossovers, 3 for the primary track and 4 for primary detection. With none:
        // 0 for detection, 1 for the track, 2 for labels.
        var primaryRow = hasAlternate ? ControlPointSpacing : LegacyMainlineRow;  // Row 3 when alternate, otherwise Row 1
        var alternateRow = hasAlternate ? LegacyMainlineRow : -1;                  // Row 1 when alternate (above primary)

        // ── Build column maps ──────────────────────────────────────────
        // Primary: col = index * ControlPointSpacing (3-col spacing between control points)
        var columnMap = new Dictionary<Guid, int>();
        // pathSet marks nodes that branch placement must skip. Secondary nodes are added to it
        // below.
        var pathSet = new HashSet<Guid>(mainlinePath);
        for (int i = 0; i < mainlinePath.Count; i++)
        {
            // For example, a four-node path gets columns 0, 3, 6 and 9.
            columnMap[mainlinePath[i]] = i * ControlPointSpacing;
        }

        // Secondary: mirrors primary columns
        var secondaryColMap = new Dictionary<Guid, int>();
        for (int i = 0; i < secondaryPath.Count; i++)
        {
            // Secondary nodes take the column of the primary node with the same index, capped at
            // the last primary column. With 3 primary and 5 secondary nodes, the columns are 0, 3,
            // 6, 6, 6.
            secondaryColMap[secondaryPath[i]] = Math.Min(i, mainlinePath.Count - 1) * ControlPointSpacing;
            // Secondary nodes count as mainline for branch detection.
            pathSet.Add(secondaryPath[i]);
        }

        // ── Place cells in deterministic order ─────────────────────────
        var cells = new List<CellSpec>();
        // occupied holds every (Col, Row) already taken by a cell or a reserved label. Helpers
        // check it before placing, while cells keeps the output in placement order.
        var occupied = new HashSet<(int Col, int Row)>();

        // Phase 1: Primary and secondary mainline + labels + crossovers
        var maxCol = mainlinePath.Count > 0 ? (mainlinePath.Count - 1) * ControlPointSpacing + 1 : 1;

        // maxCol, set just above, is a column count, not an index: the last primary column plus
        // one. Four nodes give 9 + 1 = 10. Labels under the primary line are drawn only in
        // single-mainline mode.
        PlaceMainlinePath(mainlinePath, columnMap, nodeIndex, primaryRow, era,
            cells, occupied, placeLabelsBelow: !hasAlternate, labelRow: hasAlternate ? primaryRow + 2 : 2,
            detectionRow: hasAlternate ? primaryRow + 1 : 0);

        // The secondary line is drawn after the primary, so where both want the same cell, the
        // primary cell is already in occupied.
        if (hasAlternate)
        {
            // Secondary mainline: no labels, detection above it
            PlaceMainlinePath(secondaryPath, secondaryColMap, nodeIndex, alternateRow, era,
                cells, occupied, placeLabelsBelow: false,
                labelRow: alternateRow - 1,
                detectionRow: alternateRow - 1);

            // Crossovers are placed only after both mainline rows exist, so that the midpoint row
            // check sees them.
            PlaceCrossovers(mainlinePath, secondaryPath, columnMap, secondaryColMap,
                adjacency, nodeIndex, primaryRow, alternateRow, cells, occupied);
        }

        // Track the row range used so far
        int behindMinRow = hasAlternate ? alternateRow - 1 : 0;
        // Rows used so far: 0..4 with a second mainline, 0..2 without. Each branch placement
        // widens these bounds, and forced placements go one row past them, so rows can become
        // negative until they are normalised.
        int behindMaxRow = hasAlternate ? primaryRow + 1 : 2;

        // Phase 2+3: Branches at junctions + yard expansion
        var exitGroups = DetectExitGroups(mainlinePath, adjacency, nodeIndex, pathSet);
        // Exit nodes already drawn as part of a group; the per-neighbour loop below skips them.
        var placedYardExits = new HashSet<Guid>();

        // Not reset per junction. Every branch placed anywhere flips it, so successive branches
        // alternate sides across the whole panel.
        bool preferAbove = true;

        // Only primary-path nodes get branches; junctions on the secondary path get none.
        foreach (var nodeId in mainlinePath)
        {
            if (!adjacency.TryGetValue(nodeId, out var neighbors))
                continue;

            var node = nodeIndex[nodeId];

            // Only Junction nodes can carry branches; other node types on the path never get
            // branches.
            if (!string.Equals(node.NodeType, "Junction", StringComparison.OrdinalIgnoreCase))
                continue;

            // columnMap holds every primary-path node, so this lookup cannot miss inside this
            // loop.
            var nodeCol = columnMap[nodeId];

            // Yard group check
            if (exitGroups.TryGetValue(nodeId, out var yardTargets) && yardTargets.Count >= 2)
            {
                // DetectExitGroups only keeps groups of two or more exits, so each exit in the
                // group becomes one yard track.
                var trackCount = yardTargets.Count;
                var yardUp = preferAbove;

                if (trackCount <= MaxExpandedYardTracks)
                {
                    // The first exit of the group is the yard's entity id; the remaining exits get
                    // no cell of their own.
                    var yardPlacement = PlaceYardGrid(
                        nodeCol, primaryRow, trackCount, yardUp,
                        yardTargets[0],
                        cells, occupied);

                    behindMinRow = Math.Min(behindMinRow, yardPlacement.MinRow);
                    behindMaxRow = Math.Max(behindMaxRow, yardPlacement.MaxRow);
                    // The yard's last column plus one, so the panel width still counts columns,
                    // like maxCol.
                    maxCol = Math.Max(maxCol, yardPlacement.MaxCol + 1);
                }
                else
                {
                    // Exceeds 8: annotation + warn
                    var overflowRow = yardUp ? behindMinRow - 1 : behindMaxRow + 1;
                    // The annotation sits one row beyond the current top or bottom bound. For
                    // example, with bounds 0..2 and the above side, it goes to row -1, which is
                    // shifted back into range later.
                    AddCell(cells, occupied, new CellSpec(
                        nodeCol, overflowRow,
                        SwitchboardBand.Straight, "straight", 0,
                        Label: $"Staging ({trackCount} tracks)",
                        EntityId: yardTargets[0]));
                    warnings.Add($"Exit group at '{node.Name}' has {trackCount} tracks — exceeds expansion limit of {MaxExpandedYardTracks}; rendered as count annotation.");
                    behindMinRow = Math.Min(behindMinRow, overflowRow);
                    behindMaxRow = Math.Max(behindMaxRow, overflowRow);
                }

                // Marked after placement, whether or not the group was expanded, so the neighbour
                // loop below ignores these exits.
                foreach (var t in yardTargets) placedYardExits.Add(t);

                // Flipped once per group, so the next branch at this junction goes to the other
                // side.
                preferAbove = !preferAbove; // alternate after expansion line
            }

            // Each neighbour is handled by the first matching edge TrackClass: Staging, Siding,
            // Yard, then Industry or Industrial. Exit nodes are only handled when the class
            // matched none of these. Neighbours matching nothing are not drawn.
            foreach (var (targetId, edge) in neighbors)
            {
                if (pathSet.Contains(targetId) || placedYardExits.Contains(targetId))
                    continue;

                var trackClass = edge.TrackClass;
                // Edge targets are not checked against the node list when adjacency is built, so a
                // target can be missing here.
                var target = nodeIndex.TryGetValue(targetId, out var t0) ? t0 : null;
                var isExit = target is not null && string.Equals(target.NodeType, "Exit", StringComparison.OrdinalIgnoreCase);

                if (string.Equals(trackClass, "Staging", StringComparison.OrdinalIgnoreCase))
                {
                    // The number of dead-end nodes reachable from the staging entry without
                    // re-entering a mainline, with a minimum of 1.
                    var trackCount = CountYardTracks(targetId, adjacency, nodeIndex, pathSet);
                    var yUp = preferAbove;

                    if (trackCount <= MaxExpandedYardTracks)
                    {
                        var yp = PlaceYardGrid(
                            nodeCol, primaryRow, trackCount, yUp,
                            targetId,
                            cells, occupied);

                        behindMinRow = Math.Min(behindMinRow, yp.MinRow);
                        behindMaxRow = Math.Max(behindMaxRow, yp.MaxRow);
                        maxCol = Math.Max(maxCol, yp.MaxCol + 1);
                    }
                    else
                    {
                        var overflowRow = yUp ? behindMinRow - 1 : behindMaxRow + 1;
                        AddCell(cells, occupied, new CellSpec(
                            nodeCol, overflowRow,
                            SwitchboardBand.Straight, "straight", 0,
                            Label: $"Staging ({trackCount} tracks)",
                            EntityId: targetId));
                        warnings.Add($"Staging at '{node.Name}' has {trackCount} tracks — exceeds expansion limit of {MaxExpandedYardTracks}; rendered as annotation.");
                        behindMinRow = Math.Min(behindMinRow, overflowRow);
                        behindMaxRow = Math.Max(behindMaxRow, overflowRow);
                    }

                    preferAbove = !preferAbove;
                }
                else if (string.Equals(trackClass, "Siding", StringComparison.OrdinalIgnoreCase))
                {
                    // Falls back to "Siding" both when the target node is unknown and when it has
                    // no name.
                    var sidingLabel = target is not null ? target.Name ?? "Siding" : "Siding";
                    // Returns the first free slot for the track cell plus its label span, or null
                    // if all 30 candidates collide.
                    var placement = PlaceSidingWithCollisionCheck(
                        nodeCol, primaryRow, preferAbove, sidingLabel,
                        occupied);

                    // The pattern matches only a non-null result and unpacks its column and row.
                    if (placement is (int sidingCol, int sidingRow))
                    {
                        AddCell(cells, occupied, new CellSpec(
                            sidingCol, sidingRow,
                            SwitchboardBand.Straight, "straight", 0,
                            EntityId: targetId));
                        // The label span is only reserved in occupied, so later placements avoid
                        // it. No text cell is emitted, and this siding cell carries no Label.
                        ReserveLabelCells(occupied, sidingLabel, sidingCol, sidingRow);
                        behindMinRow = Math.Min(behindMinRow, sidingRow);
                        behindMaxRow = Math.Max(behindMaxRow, sidingRow);
                    }
                    else
                    {
                        warnings.Add($"Siding '{sidingLabel}' could not be placed without overlap; forced placement applied.");
                        // Forced placement goes at the junction's own column, one row past the
                        // current bounds. It skips the collision check and reserves no label span.
                        var fb = preferAbove ? behindMinRow - 1 : behindMaxRow + 1;
                        AddCell(cells, occupied, new CellSpec(
                            nodeCol, fb,
                            SwitchboardBand.Straight, "straight", 0,
                            EntityId: targetId));
                        behindMinRow = Math.Min(behindMinRow, fb);
                        behindMaxRow = Math.Max(behindMaxRow, fb);
                    }

                    preferAbove = !preferAbove;
                }
                else if (string.Equals(trackClass, "Yard", StringComparison.OrdinalIgnoreCase))
                {
                    // This branch flips preferAbove after placement, so the next branch at this
                    // junction uses the other side.
                    var trackCount = CountYardTracks(targetId, adjacency, nodeIndex, pathSet);
                    // The side is captured before the flip below, so the overflow row and the grid
                    // both use the side chosen for this branch.
                    var yUp = preferAbove;

                    if (trackCount <= MaxExpandedYardTracks)
                    {
                        var yp = PlaceYardGrid(
                            nodeCol, primaryRow, trackCount, yUp,
                            targetId,
                            cells, occupied);

                        behindMinRow = Math.Min(behindMinRow, yp.MinRow);
                        behindMaxRow = Math.Max(behindMaxRow, yp.MaxRow);
                        maxCol = Math.Max(maxCol, yp.MaxCol + 1);
                    }
                    else
                    {
                        var overflowRow = yUp ? behindMinRow - 1 : behindMaxRow + 1;
                        AddCell(cells, occupied, new CellSpec(
                            nodeCol, overflowRow,
                            SwitchboardBand.Straight, "straight", 0,
                            Label: $"Yard ({trackCount} tracks)",
                            EntityId: targetId));
                        warnings.Add($"Yard at '{node.Name}' has {trackCount} tracks — exceeds expansion limit of {MaxExpandedYardTracks}; rendered as annotation.");
                        behindMinRow = Math.Min(behindMinRow, overflowRow);
                        behindMaxRow = Math.Max(behindMaxRow, overflowRow);
                    }

                    preferAbove = !preferAbove;
                }
                else if (string.Equals(trackClass, "Industry", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(trackClass, "Industrial", StringComparison.OrdinalIgnoreCase))
                {
                    // Placed like a siding, but drawn as a "stub" element.
                    var spurName = target is not null ? target.Name ?? "Industry" : "Industry";
                    var placement = PlaceSidingWithCollisionCheck(
                        nodeCol, primaryRow, preferAbove, spurName,
                        occupied);

                    if (placement is (int spurCol, int spurRow))
                    {
                        AddCell(cells, occupied, new CellSpec(
                            spurCol, spurRow,
                            SwitchboardBand.Straight, "stub", 0,
                            EntityId: targetId));
                        ReserveLabelCells(occupied, spurName, spurCol, spurRow);
                        behindMinRow = Math.Min(behindMinRow, spurRow);
                        behindMaxRow = Math.Max(behindMaxRow, spurRow);
                    }
                    else
                    {
                        warnings.Add($"Industry spur '{spurName}' could not be placed without overlap; forced placement applied.");
                        var fb = preferAbove ? behindMinRow - 1 : behindMaxRow + 1;
                        AddCell(cells, occupied, new CellSpec(
                            nodeCol, fb,
                            SwitchboardBand.Straight, "stub", 0,
                            EntityId: targetId));
                        behindMinRow = Math.Min(behindMinRow, fb);
                        behindMaxRow = Math.Max(behindMaxRow, fb);
                    }

                    preferAbove = !preferAbove;
                }
                else if (isExit)
                {
                    // isExit is true only when the target is non-null, so the null-forgiving
                    // access is backed by the check above.
                    var exitLabel = target!.Name ?? "Exit";
                    var placement = PlaceSidingWithCollisionCheck(
                        nodeCol, primaryRow, preferAbove, exitLabel, occupied);

                    if (placement is (int exitCol, int exitRow))
                    {
                        AddCell(cells, occupied, new CellSpec(
                            exitCol, exitRow,
                            SwitchboardBand.Straight, "stub", 0,
                            Label: exitLabel, EntityId: targetId));
                        // Exit stubs carry their label on the cell itself and also reserve the
                        // span to the right.
                        ReserveLabelCells(occupied, exitLabel, exitCol, exitRow);
                        behindMinRow = Math.Min(behindMinRow, exitRow);
                        behindMaxRow = Math.Max(behindMaxRow, exitRow);
                    }
                    else
                    {
                        warnings.Add($"Exit stub '{exitLabel}' could not be placed without overlap; forced placement applied.");
                        var fb = preferAbove ? behindMinRow - 1 : behindMaxRow + 1;
                        AddCell(cells, occupied, new CellSpec(
                            nodeCol, fb,
                            SwitchboardBand.Straight, "stub", 0,
                            Label: exitLabel, EntityId: targetId));
                        behindMinRow = Math.Min(behindMinRow, fb);
                        behindMaxRow = Math.Max(behindMaxRow, fb);
                    }

                    preferAbove = !preferAbove;
                }
            }
        }

        // ── Normalise rows so that the topmost used row is Row 0 ───────
        var offset = behindMinRow < 0 ? -behindMinRow : 0;

        // For example, if the topmost used row is -3, the offset is 3 and every cell moves down by
        // 3 rows.
        if (offset > 0)
        {
            // Shift all cells down by offset
            for (int i = 0; i < cells.Count; i++)
            {
                var c = cells[i];
                // CellSpec is a record, so a copy with the new Row replaces the list entry.
                cells[i] = c with { Row = c.Row + offset };
            }

            behindMaxRow += offset;
            behindMinRow = 0;
        }

        // PanelSpec row/col counts — minimum 3 rows when no alternate exists
        int rows;
        // A single mainline with nothing extending beyond rows 0..2 gets exactly 3 rows. Otherwise
        // the row count is the bottom row index plus one.
        if (!hasAlternate && offset == 0 && behindMaxRow <= 2)
        {
            rows = 3; // Row 0 (detection), Row 1 (mainline), Row 2 (labels)
        }
        else
        {
            rows = behindMaxRow + 1;
        }

        // The column count comes first, then the row count, then the cells in placement order.
        return new PanelSpec(maxCol, rows, cells, warnings);
    }

    // ── Layout helpers ─────────────────────────────────────────────────

    private static void PlaceMainlinePath(
        List<Guid> path,
        Dictionary<Guid, int> columnMap,
        Dictionary<Guid, GraphNodeDto> nodeIndex,
        int mainRow,
        CtcEraStyle era,
        List<CellSpec> cells,
        HashSet<(int, int)> occupied,
        bool placeLabelsBelow,
        int labelRow,
        int detectionRow)
    {
        // Draws one path along mainRow. Each node goes through PlaceMainlineElement, and the cells
        // between two consecutive nodes are filled with straight track.
        for (int i = 0; i < path.Count; i++)
        {
            var nodeId = path[i];
            var col = columnMap[nodeId];
            var node = nodeIndex[nodeId];

            // Signal, Block and Sensor nodes also use detectionRow. Every other node type only
            // uses mainRow.
            PlaceMainlineElement(node, col, mainRow, detectionRow, era, cells, occupied);

            // Label below mainline cell
            if (!string.IsNullOrWhiteSpace(node.Name) && placeLabelsBelow)
            {
                // Placed without checking occupied; the label sits at the node's own column on
                // labelRow.
                AddCell(cells, occupied, new CellSpec(
                    col, labelRow,
                    SwitchboardBand.Text, "text-label", 0,
                    Label: node.Name, EntityId: node.Id));
            }

            // Straight mainline cell between consecutive nodes
            if (i < path.Count - 1)
            {
                var nextCol = columnMap[path[i + 1]];
                // For columns 0 and 3, straight cells go at 1 and 2. When two secondary nodes
                // share a column, the loop adds nothing.
                for (int c = col + 1; c < nextCol; c++)
                {
                    AddCell(cells, occupied, new CellSpec(
                        c, mainRow, SwitchboardBand.Straight, "straight", 0));
                }
            }
        }
    }

    /// <summary>
    /// Looks for Main-class edges that are not steps of the primary walk. From an off-path
    /// endpoint, it greedily walks a second line of Main edges that avoids primary nodes.
    /// </summary>
    private static ParallelDetectionResult DetectParallelMainlines(
        List<Guid> primaryPath,
        IReadOnlyList<GraphEdgeDto> edges,
        Dictionary<Guid, List<(Guid TargetId, GraphEdgeDto Edge)>> adjacency)
    {
        // Without a primary path there is nothing to run parallel to, so the result is empty with
        // no warning.
        if (primaryPath.Count == 0)
            return new ParallelDetectionResult(new List<Guid>(), null);

        var pathSet = new HashSet<Guid>(primaryPath);
        // Both orientations are stored, so an edge listed as B→A still counts as a step of the
        // primary path A→B.
        var mainEdgesOnPath = new HashSet<(Guid A, Guid B)>();
        for (int i = 0; i < primaryPath.Count - 1; i++)
        {
            mainEdgesOnPath.Add((primaryPath[i], primaryPath[i + 1]));
            mainEdgesOnPath.Add((primaryPath[i + 1], primaryPath[i]));
        }

        // Find Main-class edges off the primary walk
        var mainEdgeNodes = new HashSet<Guid>();
        foreach (var e in edges)
        {
            // A Main edge between two primary nodes that are not consecutive on the path adds
            // nothing, because both of its endpoints are in pathSet.
            if (string.Equals(e.TrackClass, "Main", StringComparison.OrdinalIgnoreCase)
                && !mainEdgesOnPath.Contains((e.SourceNodeId, e.TargetNodeId)))
            {
                if (!pathSet.Contains(e.SourceNodeId))
                    mainEdgeNodes.Add(e.SourceNodeId);
                if (!pathSet.Contains(e.TargetNodeId))
                    mainEdgeNodes.Add(e.TargetNodeId);
            }
        }

        if (mainEdgeNodes.Count == 0)
            return new ParallelDetectionResult(new List<Guid>(), null);

        // Find the first secondary node that has a Main edge
        Guid? secondaryStart = null;
        // The start is the first candidate in the set's enumeration order with a Main edge in its
        // own adjacency list. A node reachable only through a one-way edge into it has no such
        // entry.
        foreach (var candidate in mainEdgeNodes)
        {
            if (adjacency.TryGetValue(candidate, out var candidateNeighbors)
                && candidateNeighbors.Any(x =>
                    string.Equals(x.Edge.TrackClass, "Main", StringComparison.OrdinalIgnoreCase)))
            {
                secondaryStart = candidate;
                break;
            }
        }

        if (!secondaryStart.HasValue)
            return new ParallelDetectionResult(new List<Guid>(), null);

        var biDirectional = secondaryStart.Value;
        var secondaryPath = new List<Guid> { biDirectional };
        var secondaryVisited = new HashSet<Guid>(new[] { biDirectional });
        var current = biDirectional;

        // Walk secondary path via Main edges, skipping primary nodes
        while (true)
        {
            if (!adjacency.TryGetValue(current, out var neighbors))
                break;

            Guid? bestNext = null;
            foreach (var (targetId, edge) in neighbors)
            {
                // Takes the first qualifying neighbour in adjacency order; unlike WalkMainline, no
                // geometry is used.
                if (!secondaryVisited.Contains(targetId)
                    && string.Equals(edge.TrackClass, "Main", StringComparison.OrdinalIgnoreCase)
                    && !pathSet.Contains(targetId)
                    && adjacency.ContainsKey(targetId))
                {
                    bestNext = targetId;
                    break;
                }
            }

            if (!bestNext.HasValue)
                break;

            secondaryPath.Add(bestNext.Value);
            secondaryVisited.Add(bestNext.Value);
            current = bestNext.Value;
        }

        // Off-path Main nodes that the walk never reached. Any such node is reported as a third or
        // further track and left undrawn.
        var extras = mainEdgeNodes.Except(secondaryVisited).ToList();
        string? warning = null;
        if (extras.Count > 0)
        {
            warning = $"Detected 3+ parallel mainline tracks; only the first two are rendered. " +
                      $"{extras.Count} additional secondary node(s) ignored.";
        }

        // A lone start node is not drawn as a line, but any warning found is still returned.
        if (secondaryPath.Count < 2)
            return new ParallelDetectionResult(new List<Guid>(), warning);

        return new ParallelDetectionResult(secondaryPath, warning);
    }

    private static void PlaceCrossovers(
        List<Guid> primaryPath,
        List<Guid> secondaryPath,
        Dictionary<Guid, int> primaryColMap,
        Dictionary<Guid, int> secondaryColMap,
        Dictionary<Guid, List<(Guid TargetId, GraphEdgeDto Edge)>> adjacency,
        Dictionary<Guid, GraphNodeDto> nodeIndex,
        int primaryRow,
        int secondaryRow,
        List<CellSpec> cells,
        HashSet<(int, int)> occupied)
    {
        // Every primary node with a direct edge to any secondary node gets a diamond at its own
        // column. With rows 3 and 1, the midpoint is (3 + 1) / 2 = 2.
        var secondarySet = new HashSet<Guid>(secondaryPath);
        // Place a diamond crossing wherever a primary node connects to a secondary node.
        // The crossover sits between the tracks at the midpoint row (primaryRow + secondaryRow) / 2.
        foreach (var nodeId in primaryPath)
        {
            if (!adjacency.TryGetValue(nodeId, out var neighbors))
                continue;

            foreach (var (targetId, _) in neighbors)
            {
                if (!secondarySet.Contains(targetId))
                    continue;

                var col = primaryColMap[nodeId];
                var midRow = (primaryRow + secondaryRow) / 2;

                // A primary node linked to several secondary nodes still yields one crossover,
                // because the second attempt finds the cell occupied.
                if (!occupied.Contains((col, midRow)))
                {
                    AddCell(cells, occupied, new CellSpec(
                        col, midRow, SwitchboardBand.Crossover, "diamond-crossing", 0,
                        Label: "Xover"));
                }
            }
        }
    }

    /// <summary>
    /// Searches 6 row offsets × 5 column offsets, ordered row by row, and returns the first slot
    /// whose track cell and label span are free. With preferAbove and primaryRow 1, row 0 is tried
    /// at columns c, c-1, c+1, c-2, c+2 before row -1.
    /// </summary>
    private static (int Col, int Row)? PlaceSidingWithCollisionCheck(
        int col,
        int primaryRow,
        bool preferAbove,
        string label,
        HashSet<(int, int)> occupied)
    {
        var labelCells = EstimateLabelCells(label);

        // Try 1–3 rows on the preferred side first, then the other side
        var rows = preferAbove
            ? new[] { -1, -2, -3, 1, 2, 3 }
            : new[] { 1, 2, 3, -1, -2, -3 };

        // Try positions with column offsets
        var colTries = new[] { 0, -1, 1, -2, 2 };

        foreach (var rowOffset in rows)
        {
            foreach (var colOffset in colTries)
            {
                var effectiveCol = col + colOffset;
                var effectiveRow = primaryRow + rowOffset;

                // Negative columns are skipped, but negative rows are allowed because Generate
                // shifts all rows at the end.
                if (effectiveCol < 0)
                    continue;

                // Check: can we place the track cell AND the label?
                if (!IsSlotFree(effectiveCol, effectiveRow, labelCells, occupied))
                    continue;

                return (effectiveCol, effectiveRow);
            }
        }

        return null;
    }

    /// <summary>
    /// A slot is free only if the track cell and the labelCells cells to its right are all
    /// unoccupied. For "Mill" (2 cells), columns col, col+1 and col+2 are checked.
    /// </summary>
    private static bool IsSlotFree(int col, int row, int labelCells, HashSet<(int, int)> occupied)
    {
        // Track cell
        if (occupied.Contains((col, row)))
            return false;

        // Label cells: starting one cell after the track cell
        for (int i = 1; i <= labelCells; i++)
        {
            if (occupied.Contains((col + i, row)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Marks the same span that IsSlotFree checks, but only in occupied, so nothing is added to the
    /// output cells.
    /// </summary>
    private static void ReserveLabelCells(
        HashSet<(int, int)> occupied,
        string label,
        int col,
        int row)
    {
        var labelCells = EstimateLabelCells(label);
        for (int i = 1; i <= labelCells; i++)
        {
            occupied.Add((col + i, row));
        }
    }

    /// <summary>
    /// Whitespace or empty labels need no span. "Ab" gives ceil(2 / 3) = 1 and nine characters give
    /// 3.
    /// </summary>
    private static int EstimateLabelCells(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return 0;
        // 1 cell ≈ 3 chars
        return Math.Max(1, (int)Math.Ceiling(label.Length / (double)CharsPerCell));
    }

    private readonly record struct YardPlacement(int MinRow, int MaxRow, int MaxCol);
    private readonly record struct ParallelDetectionResult(List<Guid> SecondaryPath, string? Warning);

    /// <summary>
    /// Draws a yard next to a junction. Two turnout cells step away from the lead row, then tracks
    /// fill a grid of rows growing outward. The result is the rows and last column it touched,
    /// which the caller uses to widen the panel bounds.
    /// </summary>
    private static YardPlacement PlaceYardGrid(
        int leadCol,
        int leadRow,
        int trackCount,
        bool placeAbove,
        Guid yardEntryNodeId,
        List<CellSpec> cells,
        HashSet<(int, int)> occupied)
    {
        // Grid: 2 turnout cols at leadCol and leadCol+1, track cols starting at leadCol+3,
        // ControlPointSpacing (3 cells) per track. Rows grow with trackCount.
        var maxRows = trackCount <= 4 ? (trackCount == 1 ? 1 : 2) : trackCount <= 6 ? 3 : 4;
        // maxRows is 1 for one track, 2 for 2–4, 3 for 5–6 and 4 for 7 or more. trackRows is the
        // number of tracks per grid row: 5 tracks give 3 rows holding 2, 2 and 1 tracks.
        var trackRows = (int)Math.Ceiling(trackCount / (double)maxRows);

        const int trackWidth = ControlPointSpacing;             // 3 cells per track
        const int convergenceGap = 2;                             // turnout cols = leadCol and leadCol+1, track cols start at leadCol+3

        // -1 grows the yard upward, toward lower row numbers; +1 grows it downward.
        var divergenceDirection = placeAbove ? -1 : 1;
        // The first grid row is two rows from the lead. With lead row 3 above, that is row 1.
        var baseDivergenceRow = leadRow + divergenceDirection * 2;
        var trackStartCol = leadCol + 1 + convergenceGap;

        // The bounds start from the lead row and the first grid row, so a yard whose cells are all
        // skipped still reports this span.
        int minRow = Math.Min(leadRow, baseDivergenceRow), maxRow = Math.Max(leadRow, baseDivergenceRow), maxCol = leadCol;

        // Draw convergence turnouts
        for (int i = 0; i < convergenceGap; i++)
        {
            var tc = leadCol + i;
            // Turnouts go at (leadCol, leadRow ± 1) and (leadCol + 1, leadRow ± 2), forming a
            // diagonal toward the grid.
            var tr = leadRow + divergenceDirection * (i + 1);

            // An occupied turnout position is left as it is, and the bounds below are still
            // widened.
            if (!occupied.Contains((tc, tr)))
            {
                AddCell(cells, occupied, new CellSpec(
                    tc, tr, SwitchboardBand.Turnouts, "turnout-left", 0));
            }

            minRow = Math.Min(minRow, tr);
            maxRow = Math.Max(maxRow, tr);
        }

        // Lay trackCount tracks in maxRows×trackRows grid
        var trackIndex = 0;

        for (var r = 0; r < maxRows && trackIndex < trackCount; r++)
        {
            // Each further grid row sits one row further out, in the same direction as the
            // turnouts.
            var effectiveRow = baseDivergenceRow + (divergenceDirection * r);

            for (var c = 0; c < trackRows && trackIndex < trackCount; c++, trackIndex++)
            {
                // Tracks within a row start 4 columns apart. With leadCol 6, they start at 9 and
                // 13.
                var trackStart = trackStartCol + c * (trackWidth + 1);    // +1 gap between tracks

                // Track segment
                for (var trackCol = 0; trackCol < trackWidth; trackCol++)
                {
                    var cellCol = trackStart + trackCol;

                    if (!occupied.Contains((cellCol, effectiveRow)))
                    {
                        // All three cells of the first track carry the yard entry id; the other
                        // tracks carry none.
                        AddCell(cells, occupied, new CellSpec(
                            cellCol, effectiveRow, SwitchboardBand.Straight, "straight", 0,
                            EntityId: trackIndex == 0 ? yardEntryNodeId : null));
                    }

                    maxCol = Math.Max(maxCol, cellCol);
                }

                // Yard label after track section
                var labelCol = trackStart + trackWidth;
                // Tracks are numbered Y1, Y2, and so on in fill order. The label takes the cell
                // right after the track: a track at 9..11 is labelled at 12.
                var label = $"Y{trackIndex + 1}";

                if (!occupied.Contains((labelCol, effectiveRow)))
                {
                    AddCell(cells, occupied, new CellSpec(
                        labelCol, effectiveRow, SwitchboardBand.Text, "text-label", 0,
                        Label: label));
                    maxCol = Math.Max(maxCol, labelCol);
                }

                minRow = Math.Min(minRow, effectiveRow);
                maxRow = Math.Max(maxRow, effectiveRow);
            }
        }

        return new YardPlacement(minRow, maxRow, maxCol);
    }

    /// <summary>
    /// Every cell placement goes through here, which keeps the output list and occupied in step. It
    /// does not itself check for overlap; callers that must avoid it test occupied first.
    /// </summary>
    private static void AddCell(
        List<CellSpec> cells,
        HashSet<(int, int)> occupied,
        CellSpec cell)
    {
        cells.Add(cell);
        occupied.Add((cell.Col, cell.Row));
    }

    // ── Mainline walking ────────────────────────────────────────────────

    private static List<Guid> WalkMainline(
        IReadOnlyList<GraphNodeDto> nodes,
        IReadOnlyList<GraphEdgeDto> edges,
        Dictionary<Guid, List<(Guid TargetId, GraphEdgeDto Edge)>> adjacency,
        Dictionary<Guid, GraphNodeDto> nodeIndex,
        Guid? breakPointNodeId)
    {
        Guid startNodeId;

        // A break point is used only if it names a known node; it need not touch a Main edge.
        if (breakPointNodeId.HasValue && nodeIndex.ContainsKey(breakPointNodeId.Value))
        {
            startNodeId = breakPointNodeId.Value;
        }
        else
        {
            // Determine which nodes have Main edges
            var mainlineNodeIds = new HashSet<Guid>();
            foreach (var e in edges)
            {
                if (string.Equals(e.TrackClass, "Main", StringComparison.OrdinalIgnoreCase))
                {
                    mainlineNodeIds.Add(e.SourceNodeId);
                    mainlineNodeIds.Add(e.TargetNodeId);
                }
            }

            if (mainlineNodeIds.Count == 0)
                return new List<Guid>();

            // Without a break point, the walk starts at the leftmost node with a Main edge, with
            // ties broken by smaller WorldY.
            startNodeId = nodes
                .Where(n => mainlineNodeIds.Contains(n.Id))
                .OrderBy(n => n.WorldX)
                .ThenBy(n => n.WorldY)
                .First().Id;
        }

        var path = new List<Guid> { startNodeId };
        var visited = new HashSet<Guid> { startNodeId };
        var current = startNodeId;

        while (true)
        {
            if (!adjacency.TryGetValue(current, out var neighbors))
                break;

            // The walk follows outgoing adjacency entries only, so a one-way Main edge can be
            // walked from source to target only.
            var currentNode = nodeIndex[current];
            Guid? bestNext = null;
            int bestDirPriority = int.MaxValue;
            double bestTotalDist = double.MaxValue;

            foreach (var (targetId, edge) in neighbors)
            {
                if (visited.Contains(targetId))
                    continue;

                if (!string.Equals(edge.TrackClass, "Main", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!nodeIndex.TryGetValue(targetId, out var target))
                    continue;

                var dy = Math.Abs(target.WorldY - currentNode.WorldY);
                var dx = target.WorldX - currentNode.WorldX;

                // Priority 0 is a rightward step on the same Y, 1 a same-Y step not rightward, 2 a
                // rightward step that changes Y and 3 any other step. "Same" means within 1e-6.
                int dirPriority;
                if (dy < 0.000001)
                    dirPriority = dx > 0.000001 ? 0 : 1;   // same row: rightward first
                else
                    dirPriority = dx > 0.000001 ? 2 : 3;   // different row: rightward first

                // Within a priority, the candidate with the smallest Manhattan distance wins.
                var totalDist = dy + Math.Abs(dx);

                if (dirPriority < bestDirPriority
                    || (dirPriority == bestDirPriority && totalDist < bestTotalDist))
                {
                    bestDirPriority = dirPriority;
                    bestTotalDist = totalDist;
                    bestNext = targetId;
                }
            }

            // Without a break point, the walk stops at the first step that must change Y once the
            // path has two nodes. The first step may still change Y. For example: A, then B to the
            // right on the same Y, then an up-right C makes the path stop at [A, B].
            if (!bestNext.HasValue || (bestDirPriority >= 2 && path.Count > 1 && !breakPointNodeId.HasValue))
                break;

            path.Add(bestNext.Value);
            visited.Add(bestNext.Value);
            current = bestNext.Value;
        }

        return path;
    }

    // ── Build adjacency with full edge data ─────────────────────────────

    private static Dictionary<Guid, List<(Guid TargetId, GraphEdgeDto Edge)>> BuildAdjacencyWithEdges(
        IReadOnlyList<GraphNodeDto> nodes,
        IReadOnlyList<GraphEdgeDto> edges)
    {
        // One list per node holds (neighbour, edge) pairs.
        var adjacency = new Dictionary<Guid, List<(Guid TargetId, GraphEdgeDto Edge)>>();

        foreach (var node in nodes)
        {
            adjacency[node.Id] = new List<(Guid TargetId, GraphEdgeDto Edge)>();
        }

        foreach (var edge in edges)
        {
            // Edges whose source is not a known node are dropped. The target id is added without
            // checking it is known.
            if (adjacency.TryGetValue(edge.SourceNodeId, out var srcList))
            {
                srcList.Add((edge.TargetNodeId, edge));
            }

            // The reverse entry is added only for bidirectional edges.
            if (edge.IsBidirectional && adjacency.TryGetValue(edge.TargetNodeId, out var tgtList))
            {
                tgtList.Add((edge.SourceNodeId, edge));
            }
        }

        return adjacency;
    }

    // ── Exit group detection ────────────────────────────────────────────

    private static Dictionary<Guid, List<Guid>> DetectExitGroups(
        List<Guid> mainlinePath,
        Dictionary<Guid, List<(Guid TargetId, GraphEdgeDto Edge)>> adjacency,
        Dictionary<Guid, GraphNodeDto> nodeIndex,
        HashSet<Guid> mainlineSet)
    {
        // Maps each primary-path Junction to its Exit neighbours that are reached by non-Main
        // edges and are not on either mainline, keeping only junctions with two or more.
        var groups = new Dictionary<Guid, List<Guid>>();

        foreach (var nodeId in mainlinePath)
        {
            if (!nodeIndex.TryGetValue(nodeId, out var node))
                continue;

            if (!string.Equals(node.NodeType, "Junction", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!adjacency.TryGetValue(nodeId, out var neighbors))
                continue;

            var exits = new List<Guid>();
            foreach (var (targetId, edge) in neighbors)
            {
                if (mainlineSet.Contains(targetId))
                    continue;

                var trackClass = edge.TrackClass;

                // Include Exit nodes reached by any non-Main track class
                if (string.Equals(trackClass, "Main", StringComparison.OrdinalIgnoreCase))
                    continue; // secondary mainline handled separately

                if (!nodeIndex.TryGetValue(targetId, out var target))
                    continue;

                if (!string.Equals(target.NodeType, "Exit", StringComparison.OrdinalIgnoreCase))
                    continue;

                exits.Add(targetId);
            }

            // A junction with a single such exit is left out here and handled by the exit-stub
            // branch in Generate.
            if (exits.Count >= 2)
            {
                groups[nodeId] = exits;
            }
        }

        return groups;
    }

    // ── Yard track count (BFS from entry) ───────────────────────────────

    private static int CountYardTracks(
        Guid entryNodeId,
        Dictionary<Guid, List<(Guid TargetId, GraphEdgeDto Edge)>> adjacency,
        Dictionary<Guid, GraphNodeDto> nodeIndex,
        HashSet<Guid> mainlineSet)
    {
        // Breadth-first search from the entry that never enters mainline nodes. It counts nodes,
        // other than the entry, that have no unvisited non-mainline neighbour. An entry leading to
        // two end nodes counts 2.
        var visited = new HashSet<Guid> { entryNodeId };
        var queue = new Queue<Guid>();
        queue.Enqueue(entryNodeId);
        int deadEnds = 0;

        while (queue.Count > 0)
        {
            var n = queue.Dequeue();

            if (!adjacency.TryGetValue(n, out var nbrs))
                continue;

            // visited is updated when a node is enqueued, so a node whose remaining neighbours
            // were all reached by another route counts as a dead end.
            var branches = nbrs.Where(x => !visited.Contains(x.TargetId) && !mainlineSet.Contains(x.TargetId)).ToList();
            if (branches.Count == 0 && n != entryNodeId)
                deadEnds++;

            foreach (var (targetId, _) in branches)
            {
                visited.Add(targetId);
                queue.Enqueue(targetId);
            }
        }

        // At least 1, so an entry with no onward track still yields a one-track yard.
        return Math.Max(deadEnds, 1);
    }

    // ── Mainline element placement ──────────────────────────────────────

    private static void PlaceMainlineElement(
        GraphNodeDto node,
        int col,
        int mainRow,
        int detectionRow,
        CtcEraStyle era,
        List<CellSpec> cells,
        HashSet<(int, int)> occupied)
    {
        // Chooses the cell by NodeType, ignoring case. Signal, Block and Sensor put a marker on
        // detectionRow plus a straight cell on mainRow. Other types put one cell on mainRow, and
        // unknown types become labelled straight track.
        var nodeType = node.NodeType;

        if (string.Equals(nodeType, "Junction", StringComparison.OrdinalIgnoreCase))
        {
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Turnouts, "turnout-left", 0,
                Label: node.Name, EntityId: node.Id));
            return;
        }

        if (string.Equals(nodeType, "Signal", StringComparison.OrdinalIgnoreCase))
        {
            var signalType = GetSignalElementType(era);
            // Signal on detection row, track below
            AddCell(cells, occupied, new CellSpec(
                col, detectionRow, SwitchboardBand.Signals, signalType, 0,
                Label: node.Name, EntityId: node.Id));
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Straight, "straight", 0,
                EntityId: node.Id));
            return;
        }

        if (string.Equals(nodeType, "Block", StringComparison.OrdinalIgnoreCase))
        {
            // Block marker on detection row
            AddCell(cells, occupied, new CellSpec(
                col, detectionRow, SwitchboardBand.Detection, "block-marker", 0,
                Label: node.Name, EntityId: node.Id));
            // Track below
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Straight, "straight", 0,
                EntityId: node.Id));
            return;
        }

        if (string.Equals(nodeType, "Sensor", StringComparison.OrdinalIgnoreCase))
        {
            // Feedback contact on detection row
            AddCell(cells, occupied, new CellSpec(
                col, detectionRow, SwitchboardBand.Detection, "feedback-contact", 0,
                Label: node.Name, EntityId: node.Id));
            // Track below
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Straight, "straight", 0,
                EntityId: node.Id));
            return;
        }

        if (string.Equals(nodeType, "Station", StringComparison.OrdinalIgnoreCase))
        {
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Straight, "straight", 0,
                Label: node.Name, EntityId: node.Id));
            return;
        }

        if (string.Equals(nodeType, "Crossing", StringComparison.OrdinalIgnoreCase))
        {
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Crossover, "diamond-crossing", 0,
                Label: node.Name, EntityId: node.Id));
            return;
        }

        // Grade crossing
        if (string.Equals(nodeType, "GradeCrossing", StringComparison.OrdinalIgnoreCase))
        {
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.GradeCrossing, "crossing-gate", 0,
                Label: node.Name, EntityId: node.Id));
            return;
        }

        // Turntable
        if (string.Equals(nodeType, "Turntable", StringComparison.OrdinalIgnoreCase))
        {
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Turnouts, "turntable", 0,
                Label: node.Name, EntityId: node.Id));
            return;
        }

        // Exit stub
        if (string.Equals(nodeType, "Exit", StringComparison.OrdinalIgnoreCase))
        {
            AddCell(cells, occupied, new CellSpec(
                col, mainRow, SwitchboardBand.Straight, "stub", 0,
                Label: node.Name, EntityId: node.Id));
            return;
        }

        // Default: plain track
        AddCell(cells, occupied, new CellSpec(
            col, mainRow, SwitchboardBand.Straight, "straight", 0,
            Label: node.Name, EntityId: node.Id));
    }

    /// <summary>
    /// Maps the era style to a signal element name. Any era value not listed here gets the 3-aspect
    /// element.
    /// </summary>
    private static string GetSignalElementType(CtcEraStyle era) =>
        era switch
        {
            CtcEraStyle.TwoAspect => "signal-3-aspect",
            CtcEraStyle.ThreeAspect => "signal-3-aspect",
            CtcEraStyle.SearchlightHp => "signal-hp0-hp1-hp2",
            CtcEraStyle.FourAspect => "signal-4-aspect",
            CtcEraStyle.Generic => "signal-3-aspect",
            _ => "signal-3-aspect",
        };
}
