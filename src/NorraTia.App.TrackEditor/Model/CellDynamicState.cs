using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Per-tick dynamic state for one cell (T02 §3.7), produced by <c>ITickStateBridge</c> and
/// delivered to the layers on the pinned UI thread. Every member is nullable: a <c>null</c>
/// turnout/signal/occupancy means "no element of that kind here / this tick" (layers then
/// draw nothing for that aspect). A tiny immutable struct, allocated per write once per
/// displayed tick — never per frame (adversarial §11.1 / §12.6 S5).
/// </summary>
public readonly record struct CellDynamicState(
    TurnoutPosition? Turnout = null,
    SignalAspect? Signal = null,
    BlockOccupancy? Occupancy = null);
