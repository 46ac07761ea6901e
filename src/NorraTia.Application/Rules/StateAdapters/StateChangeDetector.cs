/*
 * Watches how an OperationsEvent changes a LayoutState and publishes each changed property as a
 * StateChangeEvent on a bounded channel that rule evaluation reads. For each event it first
 * records the current values of the properties that event type can touch, then applies the event,
 * then re-reads those same properties. It emits one change event for each value whose string form
 * differs. Only the properties listed for each event type are watched; other effects of Apply are
 * not reported.
 */
using System;
using System.Collections.Generic;
using System.Threading.Channels;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Detects state changes by comparing LayoutState before and after event application.
/// Emits StateChangeEvents to a Channel for immediate rule re-evaluation.
/// </summary>
public sealed class StateChangeDetector
{
    /// <summary>
    /// Holds at most 'capacity' queued events; once full, each new write evicts the oldest queued
    /// one instead of waiting.
    /// </summary>
    private readonly Channel<StateChangeEvent> _channel;

    public ChannelReader<StateChangeEvent> Reader => _channel.Reader;

    public StateChangeDetector(int capacity = 1024)
    {
        // SingleWriter = true assumes ApplyAndDetect runs on one thread at a time, while
        // SingleReader = false lets several consumers read from Reader at once. With DropOldest,
        // writes do not block the caller when the queue is full.
        _channel = Channel.CreateBounded<StateChangeEvent>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = true,
        });
    }

    /// <summary>
    /// Applies an event to LayoutState and detects which elements changed.
    /// Detected changes are written to the channel.
    /// </summary>
    public void ApplyAndDetect(LayoutState state, OperationsEvent evt)
    {
        // This must run before Apply, because the captured list is the only record of the old
        // values.
        var before = DetectChanges(state, evt);
        state.Apply(evt);
        // Each detected change is written as soon as the comparison finishes, in the order the
        // properties were captured.
        foreach (var change in DetectChangesAfter(state, evt, before))
            _channel.Writer.TryWrite(change);
    }

    /// <summary>
    /// Captures, before Apply, the current values of the properties the event type can change.
    /// </summary>
    private static List<(string ElementId, ElementType Type, string Property, object? Before)> DetectChanges(
        LayoutState state, OperationsEvent evt)
    {
        var changes = new List<(string, ElementType, string, object?)>();

        // Event types with no case here watch nothing and so produce no change events.
        switch (evt.EventType)
        {
            case OperationsEventType.BlockOccupied:
            case OperationsEventType.BlockCleared:
                // An event whose source id is missing, or names a block not in the layout, records
                // nothing.
                if (evt.SourceNodeId.HasValue && state.Blocks.TryGetValue(evt.SourceNodeId.Value, out var block))
                    changes.Add((evt.SourceNodeId.Value.ToString(), ElementType.Block, "occupied", block.IsOccupied));
                break;
            case OperationsEventType.TurnoutThrown:
                if (evt.SourceNodeId.HasValue && state.Turnouts.TryGetValue(evt.SourceNodeId.Value, out var turnout))
                    changes.Add((evt.SourceNodeId.Value.ToString(), ElementType.Turnout, "position", turnout.Position.ToString()));
                break;
            case OperationsEventType.SignalAspectChanged:
                // Two properties are watched for a signal, so one aspect change can emit up to two
                // events.
                if (evt.SourceNodeId.HasValue && state.Signals.TryGetValue(evt.SourceNodeId.Value, out var signal))
                {
                    changes.Add((evt.SourceNodeId.Value.ToString(), ElementType.Signal, "aspect", signal.AspectCode));
                    changes.Add((evt.SourceNodeId.Value.ToString(), ElementType.Signal, "isStop", signal.IsStop));
                }
                break;
            case OperationsEventType.TrainDeparted:
            case OperationsEventType.TrainArrived:
                if (evt.TrainId.HasValue && state.Trains.TryGetValue(evt.TrainId.Value, out var train))
                    changes.Add((evt.TrainId.Value.ToString(), ElementType.Train, "speed", train.Speed));
                break;
            case OperationsEventType.RouteSet:
            case OperationsEventType.RouteReleased:
                if (evt.SourceNodeId.HasValue && state.Routes.TryGetValue(evt.SourceNodeId.Value, out var route))
                    changes.Add((evt.SourceNodeId.Value.ToString(), ElementType.Route, "active", route.IsActive));
                break;
            // The old speed is recorded as null without reading the train. So after Apply, any
            // train with a non-null speed yields a change from null even if its speed did not
            // move. A train absent after Apply gives null against null and no event.
            case OperationsEventType.TrainEmergencyStop:
                if (evt.TrainId.HasValue)
                    changes.Add((evt.TrainId.Value.ToString(), ElementType.Train, "speed", null));
                break;
            // Only trains already in the layout before Apply are captured; trains that Apply adds
            // are not watched.
            case OperationsEventType.TickAdvance:
                // Tick advance can change any train's speed
                foreach (var (id, t) in state.Trains)
                    changes.Add((id.ToString(), ElementType.Train, "speed", t.Speed));
                break;
        }

        return changes;
    }

    private static List<StateChangeEvent> DetectChangesAfter(
        LayoutState state, OperationsEvent evt,
        List<(string ElementId, ElementType Type, string Property, object? Before)> before)
    {
        var events = new List<StateChangeEvent>();
        foreach (var (elementId, type, property, oldVal) in before)
        {
            var newVal = ResolveCurrentValue(state, elementId, type, property);
            // Values are compared by their string forms, so true before and true after ("True" vs
            // "True") is no change, and null against null is none either. Example: occupied false
            // before and true after gives "False" vs "True" and one event carrying both boxed
            // values.
            if (!Equals(oldVal?.ToString(), newVal?.ToString()))
            {
                // The timestamp is wall-clock UTC at detection time, taken separately for each
                // change.
                events.Add(new StateChangeEvent(elementId, type, property, oldVal, newVal, DateTime.UtcNow));
            }
        }
        return events;
    }

    private static object? ResolveCurrentValue(LayoutState state, string elementId, ElementType type, string property)
    {
        // Ids captured in DetectChanges come from Guid.ToString, so they parse back; any other
        // string yields null.
        if (!Guid.TryParse(elementId, out var id)) return null;
        // If the element is gone after Apply, or the property is not watched for its type, the
        // result is null. Property names are matched here case-sensitively, unlike in the
        // adapters, so they must equal the strings used in DetectChanges.
        return type switch
        {
            ElementType.Block when state.Blocks.TryGetValue(id, out var b) => property == "occupied" ? b.IsOccupied : null,
            ElementType.Turnout when state.Turnouts.TryGetValue(id, out var t) => property == "position" ? t.Position.ToString() : null,
            ElementType.Signal when state.Signals.TryGetValue(id, out var s) => property switch
            {
                "aspect" => s.AspectCode, "isStop" => s.IsStop, _ => null
            },
            ElementType.Train when state.Trains.TryGetValue(id, out var tr) => property == "speed" ? tr.Speed : null,
            ElementType.Route when state.Routes.TryGetValue(id, out var r) => property == "active" ? r.IsActive : null,
            _ => null,
        };
    }
}
