using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Evaluates whether a layout's track plan is sufficiently complete for a CTC panel
/// (Row + Schematic + Map View) to render meaningfully. Returns a report with
/// specific, actionable issues that tell the user exactly what to fix in the editor.
///
/// <para>This bridges the gap between the clean starter template diagram and what
/// actually works with the CTC panel engine. Real CTC panels control specific
/// turnouts and display signal aspects — they're not auto-generated from drawings.</para>
/// </summary>
public sealed class CtcReadinessChecker
{
    /// <summary>
    /// Assess readiness from raw graph data. Pure function — no DB access.
    /// </summary>
    public CtcReadinessReport Check(
        IReadOnlyList<GraphNodeDto> nodes,
        IReadOnlyList<GraphEdgeDto> edges,
        Guid? breakPointNodeId = null)
    {
        // Issues are appended in check order, and the report lists them in that order.
        var issues = new List<CtcReadinessIssue>();

        // 1. REQUIRED: Graph must have nodes
        if (nodes.Count == 0)
        {
            issues.Add(new CtcReadinessIssue(
                Severity:    CtcReadinessSeverity.Blocker,
                Title:       "No graph nodes",
                Message:     "The layout has no graph nodes. Open the Track Editor and draw your track plan, then save to derive the graph.",
                ActionHref:  "editor"));
            // Return early with score 0: the later checks and the loop search all assume at least
            // one node.
            return new CtcReadinessReport(false, 0, issues);
        }

        // 2. REQUIRED: Edges must have meaningful TrackClass
        var classDiversity = edges
            .Select(e => e.TrackClass)
            .Where(tc => !string.IsNullOrEmpty(tc))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Blank classes are ignored, so "Main" plus unclassified edges still counts as one class.
        // Layouts with 5 or fewer edges are exempt, e.g. 4 edges all "Main" pass this check.
        if (classDiversity.Count <= 1 && edges.Count > 5)
        {
            issues.Add(new CtcReadinessIssue(
                Severity:   CtcReadinessSeverity.Blocker,
                Title:      $"All {edges.Count} track segments are classified as 'Main'",
                Message:    "CTC panels need to know which track is mainline vs siding vs yard. " +
                            "Open the Track Editor, select track segments, and set their Track Class " +
                            "(Main, Siding, Yard, Industrial, etc.) in the properties panel.",
                ActionHref: "editor-trackclass"));
        }

        // 3. RECOMMENDED: Signals should exist
        var signalCount = nodes.Count(n => string.Equals(n.NodeType, "Signal", StringComparison.OrdinalIgnoreCase));
        // Junction nodes are counted as turnouts in the messages and the signal suggestion below.
        var junctionCount = nodes.Count(n => string.Equals(n.NodeType, "Junction", StringComparison.OrdinalIgnoreCase));

        if (signalCount == 0)
        {
            // Two signals per turnout with a floor of 4: 3 junctions gives 6, 1 junction gives 4.
            var suggestedSignals = Math.Max(junctionCount * 2, 4);
            issues.Add(new CtcReadinessIssue(
                Severity:   CtcReadinessSeverity.Warning,
                Title:      "No signals placed",
                Message:    $"CTC panels display signal states at control points. Place signals near turnouts " +
                            $"and at block boundaries. Suggested: ~{suggestedSignals} signals for {junctionCount} turnouts.",
                ActionHref: "editor-signals"));
        }
        else if (signalCount < junctionCount)
        {
            issues.Add(new CtcReadinessIssue(
                Severity:   CtcReadinessSeverity.Info,
                Title:      $"Only {signalCount} signals for {junctionCount} turnouts",
                Message:    "Prototype CTC typically has signals at each end of every controlled siding. " +
                            "Consider adding more signals for complete interlocking coverage.",
                ActionHref: "editor-signals"));
        }

        // 4. RECOMMENDED: Blocks should exist
        var blockNodes = nodes.Count(n => string.Equals(n.NodeType, "Block", StringComparison.OrdinalIgnoreCase));
        // Whitespace-only names count as unnamed.
        var unnamedBlocks = nodes.Where(n => string.Equals(n.NodeType, "Block", StringComparison.OrdinalIgnoreCase)
                                            && string.IsNullOrWhiteSpace(n.Name)).ToList();

        if (blockNodes == 0)
        {
            issues.Add(new CtcReadinessIssue(
                Severity:   CtcReadinessSeverity.Warning,
                Title:      "No detection blocks defined",
                Message:    "CTC panels show block occupancy. Add block detection cells in the Detection band " +
                            "of the Track Editor to define occupied/clear sections.",
                ActionHref: "editor-blocks"));
        }
        else if (unnamedBlocks.Count > 0)
        {
            issues.Add(new CtcReadinessIssue(
                Severity:   CtcReadinessSeverity.Info,
                Title:      $"{unnamedBlocks.Count} of {blockNodes} blocks have no name",
                Message:    "Named blocks appear as labels on the CTC panel. Open the editor and name your " +
                            "blocks (e.g., 'Block 1', 'West Yard Lead', 'Main East').",
                ActionHref: "editor-blocks"));
        }

        // 5. RECOMMENDED: Circular mainline should have break point
        var hasCircularMainline = DetectCircularMainline(nodes, edges);
        // A break point id that matches no node counts as unset, so a stale id still raises the
        // loop notice.
        var hasBreakPoint = breakPointNodeId.HasValue
                            && nodes.Any(n => n.Id == breakPointNodeId.Value);

        if (hasCircularMainline && !hasBreakPoint)
        {
            issues.Add(new CtcReadinessIssue(
                Severity:   CtcReadinessSeverity.Info,
                Title:      "Circular mainline detected — no break point set",
                Message:    "Your mainline forms a loop. For the CTC panel to display it as a linear schematic, " +
                            "set a break point by right-clicking a mainline node and selecting " +
                            "'Set as CTC Break Point'. This defines where 'West' ends and 'East' begins.",
                ActionHref: "editor-breakpoint"));
        }

        // 6. REQUIRED: At least some turnouts or blocks
        if (junctionCount == 0 && blockNodes == 0)
        {
            issues.Add(new CtcReadinessIssue(
                Severity:   CtcReadinessSeverity.Blocker,
                Title:      "No turnouts or blocks found",
                Message:    "A CTC panel needs at least some turnouts and blocks to control. " +
                            "Draw your track plan in the editor with turnouts at sidings and detection blocks.",
                ActionHref: "editor"));
        }

        // Calculate score
        var score = CalculateScore(issues, edges.Count, signalCount, blockNodes, junctionCount, classDiversity.Count);
        // Both conditions are needed: any blocker fails the check, and a blocker-free plan still
        // fails below 60.
        var isReady = issues.All(i => i.Severity != CtcReadinessSeverity.Blocker) && score >= 60;

        return new CtcReadinessReport(isReady, score, issues);
    }

    /// <summary>
    /// Simple cycle detection on Main edges to determine if the mainline forms a loop.
    /// Uses undirected DFS — the CTC engine treats graph edges as undirected.
    /// </summary>
    private static bool DetectCircularMainline(
        IReadOnlyList<GraphNodeDto> nodes, IReadOnlyList<GraphEdgeDto> edges)
    {
        // Only consider Main edges
        var mainEdges = edges.Where(e => string.Equals(e.TrackClass, "Main", StringComparison.OrdinalIgnoreCase)).ToList();
        // Three Main edges is the smallest loop; fewer edges return false without building the
        // graph.
        if (mainEdges.Count < 3) return false; // need at least 3 edges for a loop

        // Build undirected adjacency list
        var adj = new Dictionary<Guid, List<Guid>>();
        foreach (var e in mainEdges)
        {
            if (!adj.ContainsKey(e.SourceNodeId)) adj[e.SourceNodeId] = new List<Guid>();
            if (!adj.ContainsKey(e.TargetNodeId)) adj[e.TargetNodeId] = new List<Guid>();
            adj[e.SourceNodeId].Add(e.TargetNodeId);
            adj[e.TargetNodeId].Add(e.SourceNodeId);
        }

        // DFS cycle detection (undirected — skip parent back-edge)
        var visited = new HashSet<Guid>();
        // The search starts from one node only, so a loop in a Main component not reachable from
        // the first key is never found.
        var start = adj.Keys.First();
        var stack = new Stack<(Guid node, Guid parent)>();
        // Guid.Empty marks "no parent" for the start node.
        stack.Push((start, Guid.Empty));
        visited.Add(start);

        while (stack.Count > 0)
        {
            var (node, parent) = stack.Pop();
            if (!adj.TryGetValue(node, out var neighbors)) continue;

            foreach (var neighbor in neighbors)
            {
                // Skipping the parent stops the edge just walked from counting as a loop. Because
                // this skips every edge to the parent, two parallel Main edges between the same
                // pair of nodes never count as a loop.
                if (neighbor == parent) continue; // skip back-edge to parent
                // Reaching an already-seen node by another edge means a second path exists, so the
                // Main edges form a loop.
                if (visited.Contains(neighbor)) return true; // cycle detected
                visited.Add(neighbor);
                stack.Push((neighbor, node));
            }
        }

        return false;
    }

    /// <summary>
    /// Starts at 100 and subtracts fixed amounts. Example: 2 classes (-10), no signals (-25, plus
    /// -5 for its warning) and blocks present gives 60, which just meets the ready threshold.
    /// </summary>
    private static int CalculateScore(List<CtcReadinessIssue> issues,
        int totalEdges, int signalCount, int blockCount, int junctionCount, int trackClassCount)
    {
        int score = 100;

        // Blockers = automatic fail
        if (issues.Any(i => i.Severity == CtcReadinessSeverity.Blocker))
            return 0;

        // TrackClass diversity: the #1 most important factor
        if (trackClassCount <= 1 && totalEdges > 5)
            score -= 40; // single TrackClass = can't distinguish mainline from sidings
        else if (trackClassCount == 2)
            score -= 10; // only 2 classes — thin but passable

        // Signal coverage
        if (signalCount == 0)
            score -= 25;
        else if (signalCount < junctionCount)
            score -= 10;

        // Block coverage
        if (blockCount == 0)
            score -= 20;

        // Deduct for warnings (-5 each)
        score -= issues.Count(i => i.Severity == CtcReadinessSeverity.Warning) * 5;

        // The clamp keeps the score within 0 to 100 when the deductions pass 100.
        return Math.Max(0, Math.Min(100, score));
    }
}
