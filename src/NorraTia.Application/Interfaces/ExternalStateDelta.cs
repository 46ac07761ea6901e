/*
 * Describes one change reported from outside for a layout node: either a new signal aspect or a
 * new turnout position. The private constructor forces creation through the Signal and Turnout
 * factories. Each factory sets Kind to match and fills only its own value, leaving the other null.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

public sealed record ExternalStateDelta
{
    private ExternalStateDelta(
        Guid layoutId,
        Guid nodeId,
        ExternalStateDeltaKind kind,
        SignalAspect? aspect,
        TurnoutPosition? position)
    {
        LayoutId = layoutId;
        NodeId = nodeId;
        Kind = kind;
        Aspect = aspect;
        Position = position;
    }

    /// <summary>
    /// The properties are get-only with no init accessor, so a with expression cannot break the
    /// pairing of Kind and value.
    /// </summary>
    public Guid LayoutId { get; }
    public Guid NodeId { get; }
    public ExternalStateDeltaKind Kind { get; }
    public SignalAspect? Aspect { get; }
    public TurnoutPosition? Position { get; }

    public static ExternalStateDelta Signal(
        Guid layoutId,
        Guid signalNodeId,
        SignalAspect aspect)
        => new(layoutId, signalNodeId, ExternalStateDeltaKind.SignalAspect, aspect, null);

    public static ExternalStateDelta Turnout(
        Guid layoutId,
        Guid turnoutNodeId,
        TurnoutPosition position)
        => new(layoutId, turnoutNodeId, ExternalStateDeltaKind.TurnoutPosition, null, position);
}
