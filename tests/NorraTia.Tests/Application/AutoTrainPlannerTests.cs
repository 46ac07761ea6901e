using NorraTia.Application.RailCommand.AutoTrain.Planning;
using NorraTia.RailCommand.Contracts;

namespace NorraTia.Tests.Application;

/// <summary>The reference planner turning an AutoTrain movement intent into the movement plan contract.</summary>
public class AutoTrainPlannerTests
{
    private static readonly PlanningWorld World = new()
    {
        Routes =
        [
            new PlanningRoute { RouteId = "main", BlockIds = ["A", "B", "D", "C"] },
            new PlanningRoute { RouteId = "cutoff", BlockIds = ["A", "X", "C"], TurnoutPositions = new Dictionary<string, string> { ["T1"] = "Reverse" } },
            new PlanningRoute { RouteId = "branch", BlockIds = ["A", "Y"] },
        ],
        Blocks = new[] { "B", "C", "D", "X" }.ToDictionary(b => b, b => new PlanningBlock { BlockId = b, Occupied = b == "X", OccupyingTrainId = b == "X" ? "way-freight" : null }),
        Turnouts = new Dictionary<string, PlanningTurnout> { ["T1"] = new() { TurnoutId = "T1", CurrentPosition = "Normal" } },
        ActiveTrainIds = new HashSet<string> { "way-freight" },
    };

    private static AutoTrainMovementIntent Intent(string train = "coal-drag", string target = "C", AutoTrainSourceSurface surface = AutoTrainSourceSurface.Ue5) => new()
    {
        LayoutId = "cascade",
        TrainId = train,
        OriginBlockId = "A",
        TargetBlockId = target,
        Requester = new AutoTrainRequester { RequesterId = "op-1", SourceSurface = surface },
        CorrelationId = "corr-1",
    };

    [Fact]
    public void The_shortest_route_blocked_by_another_train_and_an_unconfirmed_turnout_gives_way_to_the_longer_free_route()
    {
        var planner = new AutoTrainReferencePlanner();

        var plan = planner.Plan(World, Intent());

        Assert.Equal((AutoTrainPlanValidity.Valid, "main", AutoTrainBlockOrientation.Forward, true), (plan.Validity, plan.SelectedRouteId, plan.SelectedOrientation, plan.CanRun));
        Assert.Equal([("cutoff", false, "BLOCK_OCCUPIED; TURNOUT_UNCONFIRMED", 0), ("main", true, "", 1)],
            plan.RouteAlternatives.Select(a => (a.RouteId, a.IsAvailable, a.BlockerSummary, a.PreferenceRank)));
        Assert.Equal(["BLOCK_OCCUPIED:X", "TURNOUT_UNCONFIRMED:T1"], plan.Conflicts.Select(c => c.Code + ":" + c.ElementId));
        Assert.Equal([AutoTrainPlanAction.ApproveRun, AutoTrainPlanAction.Cancel, AutoTrainPlanAction.Edit], plan.AvailableActions);
        Assert.Equal(plan, planner.Plan(World, plan.Intent));
    }

    [Fact]
    public void Plans_that_cannot_run_and_an_assistant_request_held_for_operator_review()
    {
        var planner = new AutoTrainReferencePlanner();

        var review = planner.Plan(World, Intent(surface: AutoTrainSourceSurface.Assistant));

        Assert.Equal(AutoTrainPlanValidity.InvalidIntent, planner.Plan(World, Intent(target: "A")).Validity);
        Assert.Equal(AutoTrainPlanValidity.TrainAlreadyActive, planner.Plan(World, Intent(train: "way-freight")).Validity);
        Assert.Equal(AutoTrainPlanValidity.NoRoute, planner.Plan(World, Intent(target: "Z")).Validity);
        var blocked = planner.Plan(World with { Blocks = new Dictionary<string, PlanningBlock>() }, Intent(target: "Y"));
        Assert.Equal((AutoTrainPlanValidity.RouteBlocked, false, "BLOCK_UNKNOWN"), (blocked.Validity, blocked.CanRun, Assert.Single(blocked.Conflicts).Code));
        Assert.Equal([AutoTrainPlanAction.Cancel], blocked.AvailableActions);
        Assert.Equal((AutoTrainPlanValidity.RequiresOperatorReview, true), (review.Validity, review.CanRun));
        Assert.DoesNotContain(AutoTrainPlanAction.ApproveRun, review.AvailableActions);
    }
}
