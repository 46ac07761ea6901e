/*
 * Tests the port-aware Yen k-shortest-paths search on small TrackGraphs. Graph builds the fixed
 * nodes A, B and C and then adds the given edges. Edge makes a "Main" edge whose LengthMm is its
 * cost. Each test compares the returned edge-id sequences or total costs, covering parallel edges
 * between the same nodes, edges leaving through different ports, turnout route costs, and which
 * turnout legs connect to each other.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Topology.Algorithms;

namespace NorraTia.Tests.Domain;

public class PortAwareYenKSPTests
{
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

    /// <summary>
    /// All three fixed nodes have type Unknown and no ports. Tests that need a turnout or another
    /// node add it to the graph this returns.
    /// </summary>
    private static TrackGraph Graph(params GraphEdge[] edges)
    {
        var graph = new TrackGraph(Guid.NewGuid());
        graph.AddNode(new GraphNode(A, "A", GraphNodeType.Unknown));
        graph.AddNode(new GraphNode(B, "B", GraphNodeType.Unknown));
        graph.AddNode(new GraphNode(C, "C", GraphNodeType.Unknown));
        foreach (var edge in edges) graph.AddEdge(edge);
        return graph;
    }

    private static GraphEdge Edge(Guid from, Guid to, int length) =>
        new(Guid.NewGuid(), from, to, "Main") { LengthMm = length };

    [Fact]
    public void Routes_over_the_same_nodes_by_parallel_edges_are_all_returned_with_their_own_costs()
    {
        // Two tracks join A and B, two join B and C; the longer A-B track is listed first.
        GraphEdge ab300 = Edge(A, B, 300), ab100 = Edge(A, B, 100), bc100 = Edge(B, C, 100), bc200 = Edge(B, C, 200);
        // Costs are the sums of edge lengths: 100+100=200, 100+200=300, 300+100=400 and
        // 300+200=500. The paths are expected in cost order, not in the order the edges were
        // added, and k=4 asks for every combination.
        var paths = new PortAwareYenKSP().FindKShortestPaths(Graph(ab300, ab100, bc100, bc200), A, C, 4);

        Assert.Equal(
            [[ab100.Id, bc100.Id], [ab100.Id, bc200.Id], [ab300.Id, bc100.Id], [ab300.Id, bc200.Id]],
            paths.Select(p => p.EdgeIds.ToArray()).ToArray());
        Assert.Equal([200d, 300d, 400d, 500d], paths.Select(p => p.TotalCost));
    }

    [Fact]
    public void Routes_leaving_a_node_by_different_ports_to_the_same_neighbour_are_both_returned()
    {
        GraphEdge near = Edge(A, B, 100), far = Edge(A, B, 150), onward = Edge(B, C, 100);
        near.SourcePortName = "1";
        far.SourcePortName = "2";
        var graph = Graph(near, far, onward);
        graph.GetNode(A)!.Ports =
        [
            new RSPPort { Name = "1", Direction = CellDirection.East },
            new RSPPort { Name = "2", Direction = CellDirection.SouthEast }
        ];
        // A's two ports point in different directions. Both routes are expected, near (200) before
        // far (250), and only two come back even though k is 3.
        var paths = new PortAwareYenKSP().FindKShortestPaths(graph, A, C, 3);

        Assert.Equal([[near.Id, onward.Id], [far.Id, onward.Id]], paths.Select(p => p.EdgeIds.ToArray()).ToArray());
    }

    [Fact]
    public void A_turnout_route_cost_before_the_spur_node_counts_in_the_alternative_route()
    {
        // A -> T (turnout, its through route costs 50) -> B, then two tracks from B to C.
        var t = Guid.NewGuid();
        GraphEdge at = Edge(A, t, 100), tb = Edge(t, B, 100), bc100 = Edge(B, C, 100), bc200 = Edge(B, C, 200);
        at.TargetPortName = "1";
        tb.SourcePortName = "2";
        var graph = Graph(at, tb, bc100, bc200);
        graph.AddNode(new GraphNode(t, "T", GraphNodeType.SwitchLeft)
        {
            Ports =
            [
                new RSPPort { Name = "1", Direction = CellDirection.West },
                new RSPPort { Name = "2", Direction = CellDirection.East }
            ],
            InternalRoutes = [new RSPInternalRoute { FromPort = "1", ToPort = "2", RouteName = "Thru", CostMs = 50 }]
        });

        // The turnout's 50 counts in both routes: 100+50+100+100=350 by bc100, and 450 by bc200,
        // where the alternative departs at B after the turnout.
        var paths = new PortAwareYenKSP().FindKShortestPaths(graph, A, C, 2);

        Assert.Equal([350d, 450d], paths.Select(p => p.TotalCost));
    }

    [Fact]
    public void An_alternative_route_leaves_a_turnout_only_by_a_leg_its_arrival_leg_connects_to()
    {
        // A reaches turnout T on its straight leg "s", which leads on only to the points "p" (to B,
        // then C); the diverging leg "d" (to Z, then C) cannot be reached from "s".
        Guid t = Guid.NewGuid(), z = Guid.NewGuid();
        GraphEdge at = Edge(A, t, 100), tb = Edge(t, B, 100), bc = Edge(B, C, 100), tz = Edge(t, z, 100), zc = Edge(z, C, 100);
        at.TargetPortName = "s";
        tb.SourcePortName = "p";
        tz.SourcePortName = "d";
        var graph = Graph(at, tb, bc, tz, zc);
        graph.AddNode(new GraphNode(z, "Z", GraphNodeType.Unknown));
        graph.AddNode(new GraphNode(t, "T", GraphNodeType.SwitchLeft)
        {
            Ports =
            [
                new RSPPort { Name = "p", Direction = CellDirection.West },
                new RSPPort { Name = "s", Direction = CellDirection.East },
                new RSPPort { Name = "d", Direction = CellDirection.SouthEast }
            ],
            InternalRoutes =
            [
                new RSPInternalRoute { FromPort = "p", ToPort = "s", RouteName = "Normal" },
                new RSPInternalRoute { FromPort = "p", ToPort = "d", RouteName = "Reverse" }
            ]
        });

        // The route through Z would also cost 300, but the arrival leg "s" connects only to "p".
        // That leaves a single route even though k is 3.
        var paths = new PortAwareYenKSP().FindKShortestPaths(graph, A, C, 3);

        Assert.Equal([[at.Id, tb.Id, bc.Id]], paths.Select(p => p.EdgeIds.ToArray()).ToArray());
    }
}
