using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums.Hardware;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Computes signal aspects for a layout at a given point in time. Port of JMRI
/// DefaultSignalMast + DefaultSignalMastLogic (see JMRI-SIGNALING-PLAN.md).
/// </summary>
public interface ISignalCalculationEngine
{
    IReadOnlyList<SignalAspectChange> RecalculateSignals(Guid layoutId);
    /// <summary>
    /// Computes from a supplied context, whereas GetCurrentAspect takes no context.
    /// </summary>
    SignalAspect CalculateAspect(Guid layoutId, Guid signalId, SignalCalculationContext context);
    void RegisterBlockGraph(Guid layoutId, BlockAdjacencyGraph graph);
    void RegisterSignal(Guid layoutId, SignalRegistration registration);
    void UnregisterSignal(Guid layoutId, Guid signalId);
    /// <summary>
    /// heldBy is optional and may be null, whether a hold is being set or cleared.
    /// </summary>
    void SetDispatcherHold(Guid layoutId, Guid signalId, bool held, string? heldBy = null);

    SignalAspect GetCurrentAspect(Guid layoutId, Guid signalId);
    IReadOnlyDictionary<Guid, SignalAspect> GetAllAspects(Guid layoutId);
}
