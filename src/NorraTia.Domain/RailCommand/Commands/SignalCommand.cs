/*
 * Records a request to show a given aspect on one signal node as a single SignalChanged event in
 * the current session.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class SignalCommand : OperationsCommand
{
    public Guid SignalNodeId { get; }
    public SignalAspect Aspect { get; }

    public SignalCommand(Guid signalNodeId, SignalAspect aspect)
    {
        SignalNodeId = signalNodeId;
        Aspect = aspect;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // The aspect is stored by its enum name, not its number, and the signal node becomes the
        // event's node id.
        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            OperationsEventType.SignalChanged,
            SignalNodeId,
            System.Text.Json.JsonSerializer.Serialize(new { aspect = Aspect.ToString() }));
        evt.SetSession(state.SessionId);

        return [evt];
    }
}
