/*
 * Decides whether an operations command may run against the current layout state, returning
 * Allowed, AllowedByAuthority, or Denied with a violation type. Evaluate dispatches on the
 * command's type. Function commands and unrecognised types pass. Throttle commands are tested only
 * when they raise speed, turnout commands against route locks and occupancy, and route commands
 * against blocks and turnouts locked by active routes. Authority from the AuthorityContext can
 * only let a throttle increase past an occupied block; it never relaxes speed, signal, turnout or
 * route checks.
 */
using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

public sealed class InterlockingKernel : IInterlockingKernel
{
    public SafetyResult Evaluate(
        OperationsCommand command,
        LayoutState state,
        LayoutTopology topology,
        AuthorityContext authorities)
    {
        return command switch
        {
            FunctionCommand f => SafetyResult.Allowed(),
            ThrottleCommand t => EvaluateThrottle(t, state, topology, authorities),
            TurnoutCommand t => EvaluateTurnout(t, state, topology),
            RouteCommand r => EvaluateRoute(r, state),
            _ => SafetyResult.Allowed()
        };
    }

    private static SafetyResult EvaluateThrottle(
        ThrottleCommand command,
        LayoutState state,
        LayoutTopology topology,
        AuthorityContext authorities)
    {
        // Stopping or slowing adds no risk, so emergency stops, zero speed, and requests at or
        // below the train's recorded speed pass without further checks; e.g. a train at 20 asked
        // for 15 is allowed.
        if (command.IsEmergencyStop)
            return SafetyResult.Allowed();

        if (command.Speed == 0)
            return SafetyResult.Allowed();

        // A missing or unknown train id falls through here and is then allowed by the first test
        // in the increase path.
        if (command.TrainId.HasValue && state.Trains.TryGetValue(command.TrainId.Value, out var train))
        {
            if (command.Speed <= train.Speed)
                return SafetyResult.Allowed();
        }

        return EvaluateThrottleIncrease(command, state, topology, authorities);
    }

    private static SafetyResult EvaluateThrottleIncrease(
        ThrottleCommand command,
        LayoutState state,
        LayoutTopology topology,
        AuthorityContext authorities)
    {
        // Without a known train standing in a block there is nothing to test against, so the
        // increase is allowed.
        if (command.TrainId is null || !state.Trains.TryGetValue(command.TrainId.Value, out var train) || !train.BlockId.HasValue)
            return SafetyResult.Allowed();

        if (train.BlockId.HasValue)
        {
            var blockId = train.BlockId.Value;
            // Checks run in the order block limit, next signal, then route ahead, and the first
            // failure decides; e.g. speed 40 in a block limited to 30 is denied before the signal
            // is read.
            if (state.Blocks.TryGetValue(blockId, out var block))
            {
                if (block.SpeedLimit is not null && command.Speed > block.SpeedLimit.Value)
                    return SafetyResult.Denied(
                        SafetyViolationType.SpeedLimitExceeded,
                        $"Requested speed {command.Speed} exceeds block speed limit of {block.SpeedLimit.Value}.");
            }
        }

        if (train.NextSignalId is not null && state.Signals.TryGetValue(train.NextSignalId.Value, out var signal))
        {
            if (signal.IsStop)
                return SafetyResult.Denied(
                    SafetyViolationType.SignalAtStop,
                    "Cannot accelerate past a signal at Stop aspect.",
                    signal.RuleReference);

            // A signal that is not at Stop may still cap speed; a speed equal to the cap passes,
            // and only a strictly greater one is denied.
            if (signal.MaxSpeedMph is not null && command.Speed > signal.MaxSpeedMph.Value)
                return SafetyResult.Denied(
                    SafetyViolationType.SpeedLimitExceeded,
                    $"Requested speed {command.Speed} exceeds signal speed limit of {signal.MaxSpeedMph.Value}.",
                    signal.RuleReference);
        }

        if (train.RouteAhead is not null)
        {
            // Only the first occupied block along the route decides. Authority or an override for
            // that block returns at once without looking at later blocks, and authority without a
            // reference string is reported as "Authority". Block ids missing from state are
            // skipped.
            foreach (var blockId in train.RouteAhead)
            {
                if (state.Blocks.TryGetValue(blockId, out var block) && block.IsOccupied)
                {
                    if (authorities.HasAuthorityForBlock(train.Name, blockId))
                        return SafetyResult.AllowedByAuthority(
                            authorities.GetAuthorityReference(train.Name, blockId) ?? "Authority");

                    if (authorities.HasDispatcherOverride(train.Name, blockId))
                        return SafetyResult.AllowedByAuthority("Dispatcher override");

                    return SafetyResult.Denied(
                        SafetyViolationType.BlockOccupied,
                        $"Cannot accelerate when the next block is occupied.");
                }
            }
        }

        return SafetyResult.Allowed();
    }

    private static SafetyResult EvaluateTurnout(
        TurnoutCommand command,
        LayoutState state,
        LayoutTopology topology)
    {
        // The lock check runs first, so a turnout that is both locked and occupied reports the
        // route lock.
        if (state.Turnouts.TryGetValue(command.TurnoutNodeId, out var turnout) && turnout.IsLocked)
            return SafetyResult.Denied(
                SafetyViolationType.TurnoutLockedByRoute,
                $"Turnout is locked by route {turnout.LockedByRouteId}.");

        // The turnout node id doubles as the block key, and occupancy counts only when the
        // topology marks that node as having a detector.
        if (topology.HasOccupancyDetector(command.TurnoutNodeId) &&
            state.Blocks.TryGetValue(command.TurnoutNodeId, out var block) &&
            block.IsOccupied)
            return SafetyResult.Denied(
                SafetyViolationType.TurnoutOccupied,
                "Cannot throw turnout while it is occupied.");

        return SafetyResult.Allowed();
    }

    private static SafetyResult EvaluateRoute(
        RouteCommand command,
        LayoutState state)
    {
        // Only setting a route is checked; every other action passes.
        if (command.Action != RouteCommandAction.Set)
            return SafetyResult.Allowed();

        foreach (var (_, route) in state.Routes)
        {
            if (route.IsActive)
            {
                // Only the requested route's two end nodes are compared, against both the locked
                // blocks and the locked turnouts of each active route; the first conflict found
                // denies.
                if (route.LockedBlockIds.Contains(command.FromNodeId) || route.LockedBlockIds.Contains(command.ToNodeId) ||
                    route.LockedTurnoutIds.Contains(command.FromNodeId) || route.LockedTurnoutIds.Contains(command.ToNodeId))
                    return SafetyResult.Denied(
                        SafetyViolationType.RouteConflict,
                        "Requested route conflicts with an active route.");
            }
        }

        return SafetyResult.Allowed();
    }
}
