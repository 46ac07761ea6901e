/*
 * Packs a fast-clock change (start or stop, an optional speed ratio and an optional set time) into
 * one ClockUpdated event for the current layout session.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class ClockCommand : OperationsCommand
{
    public bool Start { get; }
    public double? SpeedRatio { get; }
    public DateTime? SetTime { get; }

    public ClockCommand(bool start, double? speedRatio = null, DateTime? setTime = null)
    {
        Start = start;
        SpeedRatio = speedRatio;
        SetTime = setTime;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // No node id is passed. A null SetTime is written as null; otherwise it uses the
        // round-trip "O" format, so the time and its kind survive parsing.
        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            OperationsEventType.ClockUpdated,
            eventData: System.Text.Json.JsonSerializer.Serialize(
                new { start = Start, speedRatio = SpeedRatio, setTime = SetTime?.ToString("O") }));

        evt.SetSession(state.SessionId);

        return [evt];
    }
}
