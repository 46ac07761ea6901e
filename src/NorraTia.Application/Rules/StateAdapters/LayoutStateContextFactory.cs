/*
 * Turns one LayoutState snapshot into a RuleEvaluationContext. Each block, train, signal, turnout
 * and route is wrapped in its adapter, registered under a "<kind>_<id>" key and added to a
 * per-kind collection ("blocks", "trains", "signals", "turnouts", "routes"). When a
 * StateChangeEvent is passed, its element is looked up by the same key scheme and marked as the
 * trigger. Each call builds a new context, so it reflects the snapshot at that moment.
 */
using System;
using System.Collections.Generic;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Bridges the DOD LayoutState struct engine and the OOP rule evaluator by wrapping
/// each element in an IStatefulElement adapter and registering them in collections.
/// Call this before every rule evaluation cycle.
/// </summary>
public static class LayoutStateContextFactory
{
    /// <summary>
    /// Creates a populated RuleEvaluationContext from a LayoutState snapshot.
    /// Registers all blocks, trains, signals, turnouts, and routes as context elements.
    /// </summary>
    public static RuleEvaluationContext CreateContext(LayoutState layoutState, StateChangeEvent? triggerEvent = null, NorraTia.Domain.Topology.TrackGraph? trackGraph = null)
    {
        var context = new RuleEvaluationContext();

        var blockElements = new List<IStatefulElement>();
        foreach (var (id, block) in layoutState.Blocks)
        {
            // The track graph may be null; whatever role the resolver returns is handed to the
            // adapter, which substitutes "Mainline" for a null or blank result.
            var slot = NorraTia.Domain.Topology.BlockElementTypeResolver.ResolveRole(trackGraph, id);
            var adapter = new BlockStateAdapter(id, block, slot);
            // The same adapter instance goes into both the per-id registration and the collection
            // list.
            context.RegisterElement($"block_{id}", adapter);
            blockElements.Add(adapter);
        }
        context.RegisterCollection("blocks", blockElements);

        var trainElements = new List<IStatefulElement>();
        foreach (var (id, train) in layoutState.Trains)
        {
            var adapter = new TrainStateAdapter(train);
            context.RegisterElement($"train_{id}", adapter);
            trainElements.Add(adapter);
        }
        context.RegisterCollection("trains", trainElements);

        var signalElements = new List<IStatefulElement>();
        foreach (var (id, signal) in layoutState.Signals)
        {
            var adapter = new SignalStateAdapter(id, signal);
            context.RegisterElement($"signal_{id}", adapter);
            signalElements.Add(adapter);
        }
        context.RegisterCollection("signals", signalElements);

        var turnoutElements = new List<IStatefulElement>();
        foreach (var (id, turnout) in layoutState.Turnouts)
        {
            var adapter = new TurnoutStateAdapter(id, turnout);
            context.RegisterElement($"turnout_{id}", adapter);
            turnoutElements.Add(adapter);
        }
        context.RegisterCollection("turnouts", turnoutElements);

        var routeElements = new List<IStatefulElement>();
        foreach (var (id, route) in layoutState.Routes)
        {
            var adapter = new RouteStateAdapter(route);
            context.RegisterElement($"route_{id}", adapter);
            routeElements.Add(adapter);
        }
        context.RegisterCollection("routes", routeElements);

        // Without a trigger event the context gets no trigger element.
        if (triggerEvent is not null)
        {
            // The key is rebuilt the same way as the registrations above, e.g. a Signal event for
            // id X looks up "signal_X". If the lookup yields null, the trigger stays unset and
            // nothing extra is registered.
            var triggerElement = ResolveElement(context, triggerEvent.ElementId, triggerEvent.ElementType);
            if (triggerElement is not null)
            {
                context.SetTriggerElement(triggerElement);
                // Also register the trigger element under its element type name
                var ownerElementId = triggerEvent.ElementType.ToString().ToLowerInvariant();
                // The trigger can then also be named by its bare lowercased type, e.g. "block" or
                // "train", alongside its "block_<id>" key.
                context.RegisterElement(ownerElementId, triggerElement);
            }
        }

        return context;
    }

    private static IStatefulElement? ResolveElement(RuleEvaluationContext context, string elementId, ElementType elementType)
    {
        // Lowercasing the enum name reproduces the "block", "train", "signal", "turnout" and
        // "route" prefixes used in CreateContext. To match, elementId must be in the same text
        // form that interpolating a Guid produces there.
        var prefix = elementType.ToString().ToLowerInvariant();
        var key = $"{prefix}_{elementId}";
        return context.ResolveElement(key);
    }
}
