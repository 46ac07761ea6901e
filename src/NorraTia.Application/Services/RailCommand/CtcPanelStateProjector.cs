/*
 * Flattens a layout-state snapshot into three lookups keyed by node id: signal aspect codes, block
 * occupancy with the occupying train's name, and turnout positions as strings. It wraps them in a
 * panel result stamped with the current UTC time, and it keeps no state between calls.
 */
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Projects a <see cref="Domain.RailCommand.State.LayoutState"/> snapshot into the
/// CTC panel's read-model DTO. Pure static — no DI, no I/O.
/// </summary>
public static class CtcPanelStateProjector
{
    /// <summary>Project the current <see cref="LayoutState"/> to a panel-state result.</summary>
    public static CtcPanelStateResult Project(Domain.RailCommand.State.LayoutState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // ── Signals ────────────────────────────────────────────────────
        var signalAspectsByNodeId = new Dictionary<Guid, string>(state.Signals.Count);
        // Indexer assignment means a repeated id overwrites the earlier entry instead of throwing.
        foreach (var (id, signal) in state.Signals)
        {
            signalAspectsByNodeId[id] = signal.AspectCode;
        }

        // ── Blocks + Trains → BlockOccupancyDto ───────────────────────
        var blockStatesByNodeId = new Dictionary<Guid, BlockOccupancyDto>(state.Blocks.Count);
        foreach (var (id, block) in state.Blocks)
        {
            // The name stays null when the block has no train id or that id is missing from
            // state.Trains, so a dangling id still reports occupancy.
            string? trainName = null;
            if (block.OccupyingTrainId is not null &&
                state.Trains.TryGetValue(block.OccupyingTrainId.Value, out var train))
            {
                trainName = train.Name;
            }

            blockStatesByNodeId[id] = new BlockOccupancyDto
            {
                IsOccupied          = block.IsOccupied,
                OccupyingTrainId    = block.OccupyingTrainId,
                OccupyingTrainName  = trainName,
            };
        }

        // ── Turnouts → position string (enum name e.g. "Normal") ──────
        var turnoutPositionsByNodeId = new Dictionary<Guid, string>(state.Turnouts.Count);
        foreach (var (id, turnout) in state.Turnouts)
        {
            turnoutPositionsByNodeId[id] = turnout.Position.ToString();
        }

        // The timestamp marks when this projection ran, not when the snapshot was taken, and
        // Success is always true here.
        return new CtcPanelStateResult
        {
            Success                  = true,
            SignalAspectsByNodeId    = signalAspectsByNodeId,
            BlockStatesByNodeId      = blockStatesByNodeId,
            TurnoutPositionsByNodeId = turnoutPositionsByNodeId,
            StateTimestampUtc        = DateTime.UtcNow,
        };
    }
}
