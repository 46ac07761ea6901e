using NorraTia.RailCommand.Contracts;

namespace NorraTia.Application.RailCommand.AutoTrain.Planning;

/// <summary>
/// The conditions that make a candidate route unsafe to run: a block the train would enter is
/// unknown, held by another train or locked; a turnout the route sets is unknown or its position
/// is not confirmed by the hardware. The train's own origin block is not checked.
/// </summary>
public static class UnsafeBlockerTable
{
    public static IReadOnlyList<AutoTrainConflict> Evaluate(PlanningRoute route, PlanningWorld world, AutoTrainMovementIntent intent)
    {
        var blockers = new List<AutoTrainConflict>();
        foreach (var blockId in route.BlockIds.Where(b => !string.Equals(b, intent.OriginBlockId, StringComparison.Ordinal)))
        {
            if (!world.Blocks.TryGetValue(blockId, out var block))
                blockers.Add(Blocker("BLOCK_UNKNOWN", $"Block '{blockId}' is not in the layout state.", blockId));
            else if (block.Occupied && !string.Equals(block.OccupyingTrainId, intent.TrainId, StringComparison.Ordinal))
                blockers.Add(Blocker("BLOCK_OCCUPIED", $"Block '{blockId}' is occupied by '{block.OccupyingTrainId ?? "an unknown train"}'.", blockId));
            else if (block.Locked)
                blockers.Add(Blocker("BLOCK_LOCKED", $"Block '{blockId}' is locked.", blockId));
        }
        foreach (var turnoutId in route.TurnoutPositions.Keys)
        {
            if (!world.Turnouts.TryGetValue(turnoutId, out var turnout))
                blockers.Add(Blocker("TURNOUT_UNKNOWN", $"Turnout '{turnoutId}' is not in the layout state.", turnoutId));
            else if (!turnout.ConfirmedByHardware)
                blockers.Add(Blocker("TURNOUT_UNCONFIRMED", $"Turnout '{turnoutId}' position is not confirmed by the hardware.", turnoutId));
        }
        return blockers;
    }

    private static AutoTrainConflict Blocker(string code, string message, string elementId) => new()
    {
        Severity = AutoTrainConflictSeverity.UnsafeBlocker,
        Code = code,
        Message = message,
        ElementId = elementId,
    };
}
