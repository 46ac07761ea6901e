using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Every member is keyed by layoutId, so executions on different layouts are addressed
/// independently.
/// </summary>
public interface IScheduleExecutionEngine
{
    /// <summary>
    /// Takes both simulated elapsed time and a fast-clock reading, so the two need not move
    /// together.
    /// </summary>
    void Tick(Guid layoutId, TimeSpan simulatedElapsed, DateTime fastClockTime);

    /// <summary>
    /// Explicit manual (or simulate-driven) start — the a5206f44 path. Anchors the
    /// request's OriginStation at <paramref name="request"/>.ExecutionOrigin.StartDateTime.
    /// Demand-eval skip (when Option=DemandEvalBeforeStart) happens in the orchestrator,
    /// not here — this method assumes the caller already decided the start was appropriate.
    /// </summary>
    ScheduleExecutionHandle StartSchedule(Guid layoutId, ScheduleExecutionRequest request);

    /// <summary>
    /// Stop a running execution explicitly. Transitions State to Completed and removes
    /// the trainId↔executionId mapping. No-ops on unknown executionId.
    /// </summary>
    void StopSchedule(Guid layoutId, Guid executionId);

    /// <summary>
    /// Stop ALL running executions on a layout (used by /simulate STOP all and by panic
    /// flows). Also clears per-layout headway history.
    /// </summary>
    void StopAllSchedules(Guid layoutId);

    /// <summary>
    /// The list is read-only, so callers cannot add or remove executions through it.
    /// </summary>
    IReadOnlyList<ScheduleExecutionState> GetRunningSchedules(Guid layoutId);

    ScheduleExecutionState GetExecutionState(Guid layoutId, Guid executionId);

    void RegisterLayout(Guid layoutId);

    void UnregisterLayout(Guid layoutId);
}
