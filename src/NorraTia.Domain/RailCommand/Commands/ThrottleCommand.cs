/*
 * Turns a throttle setting into one or two events for the current session: an optional
 * EmergencyStop followed by a speed event. The setting may target a train or no specific train.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class ThrottleCommand : OperationsCommand
{
    public Guid? TrainId { get; }
    public int Speed { get; }
    public Direction Direction { get; }
    /// <summary>
    /// Set only through an object initializer, not the constructor, and false unless set.
    /// </summary>
    public bool IsEmergencyStop { get; init; }

    public ThrottleCommand(Guid? trainId, int speed, Direction direction)
    {
        TrainId = trainId;
        Speed = speed;
        Direction = direction;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        var events = new List<OperationsEvent>();

        // The emergency event is added first, so it comes before the speed event in the list. It
        // carries the same speed and direction payload.
        if (IsEmergencyStop)
        {
            var emergencyEvt = OperationsEvent.Create(
                state.LayoutId,
                state.OrganizationId,
                OperationsEventType.EmergencyStop,
                eventData: System.Text.Json.JsonSerializer.Serialize(new { speed = Speed, direction = Direction.ToString() }));
            emergencyEvt.SetSession(state.SessionId);
            if (TrainId.HasValue)
                emergencyEvt.SetTrain(TrainId.Value);
            events.Add(emergencyEvt);
        }

        // A speed of exactly 0 is reported as TrainStopped, and any other value as
        // TrainSpeedChanged. For example, an emergency stop with speed 0 yields EmergencyStop,
        // then TrainStopped.
        var eventType = Speed == 0
            ? OperationsEventType.TrainStopped
            : OperationsEventType.TrainSpeedChanged;

        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            eventType,
            eventData: System.Text.Json.JsonSerializer.Serialize(new { speed = Speed, direction = Direction.ToString() }));
        evt.SetSession(state.SessionId);
        if (TrainId.HasValue)
            evt.SetTrain(TrainId.Value);
        events.Add(evt);

        return events;
    }
}
