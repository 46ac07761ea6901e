/*
 * Builds one SignalCalculationContext from the live LayoutState and the static LayoutTopology, to
 * be fed to an ISignalAspectCalculator. Missing blocks, routes or signals are treated as
 * unoccupied, unlocked or without an aspect rather than raising errors.
 */
using NorraTia.Application.Services.Signaling;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Safety;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Reads one signal's inputs from the live state: its block's occupancy, whether an active route
/// locks the block (and diverges through a reversed turnout), and the aspects of the next two
/// signals.
/// </summary>
public sealed class SignalCalculationContextBuilder : ISignalCalculationContextBuilder
{
    public SignalCalculationContext Build(SignalPlacement placement, LayoutState state, LayoutTopology topology)
    {
        // A block absent from the state reads as unoccupied, unlocked and without a speed limit.
        var block = state.Blocks.GetValueOrDefault(placement.ProtectedBlockId);
        // Only the first active route whose locked blocks include the protected block counts, and
        // only its turnouts decide IsDivergingRoute below.
        var route = state.Routes.Values.FirstOrDefault(r => r.IsActive && r.LockedBlockIds.Contains(placement.ProtectedBlockId));
        var next = placement.NextSignalId is { } n ? state.Signals.GetValueOrDefault(n) : null;
        // The second signal ahead is found through the next signal's topology placement, not
        // through its live state.
        var nextPlacement = placement.NextSignalId is { } np ? topology.SignalPlacements.GetValueOrDefault(np) : null;
        var secondNext = nextPlacement?.NextSignalId is { } s ? state.Signals.GetValueOrDefault(s) : null;

        // IsRouteLocked holds when an active route covers the block or the block itself is flagged
        // locked, and IsDivergingRoute needs such a route with a locked turnout now in Reverse.
        return new SignalCalculationContext
        {
            IsBlockOccupied = block?.IsOccupied ?? false,
            IsSignalHeld = placement.IsHeld,
            IsDistantSignal = placement.IsDistant,
            IsRouteLocked = route != null || (block?.IsLocked ?? false),
            IsDivergingRoute = route != null && route.LockedTurnoutIds.Any(t =>
                state.Turnouts.TryGetValue(t, out var turnout) && turnout.Position == TurnoutPosition.Reverse),
            NextSignalAspectCode = placement.NextSignalId is null ? null : next?.AspectCode,
            SecondNextSignalAspectCode = secondNext?.AspectCode,
            RouteSpeedLimitMph = block?.SpeedLimit,
        };
    }
}
