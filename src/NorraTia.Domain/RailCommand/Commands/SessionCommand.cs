/*
 * Maps session start, end, pause and resume requests to a session lifecycle event, stamped with
 * the session id held in LayoutState.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class SessionCommand : OperationsCommand
{
    public SessionCommandAction Action { get; }
    public string? SessionName { get; }

    public SessionCommand(SessionCommandAction action, string? sessionName = null)
    {
        Action = action;
        SessionName = sessionName;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // Pause is recorded as SessionEnded and Resume as SessionStarted, so the event type alone
        // cannot tell them apart; the action name in the payload can. An undefined enum value
        // throws.
        var evtType = Action switch
        {
            SessionCommandAction.Start => OperationsEventType.SessionStarted,
            SessionCommandAction.End => OperationsEventType.SessionEnded,
            SessionCommandAction.Pause => OperationsEventType.SessionEnded,
            SessionCommandAction.Resume => OperationsEventType.SessionStarted,
            _ => throw new InvalidOperationException($"Unknown session action: {Action}"),
        };

        // SessionName may be null and is then written as null in the payload.
        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            evtType,
            eventData: System.Text.Json.JsonSerializer.Serialize(new { sessionName = SessionName, action = Action.ToString() }));
        evt.SetSession(state.SessionId);

        return [evt];
    }
}
