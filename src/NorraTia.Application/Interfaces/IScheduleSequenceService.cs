using System;
using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Manages the DAG of Schedule-to-Schedule successor relationships for a layout.
/// This is NOT the NorraTia.Domain.Entities.RailwayOps.Schedule entity (which
/// is unrelated planning data) — this models the runtime chaining described in the
/// Android "Schedule Sequencer" tutorial: "after A completes, start B or C".
/// </summary>
public interface IScheduleSequenceService
{
    /// <summary>
    /// Successor edges are stored per layout and edited one edge at a time. Removal goes by
    /// successor id, not by a schedule pair.
    /// </summary>
    void AddSuccessor(Guid layoutId, ScheduleSuccessor successor);
    void RemoveSuccessor(Guid layoutId, Guid successorId);
    /// <summary>
    /// GetSuccessors and GetPredecessors read the same edges from opposite ends for one schedule.
    /// </summary>
    IReadOnlyList<ScheduleSuccessor> GetSuccessors(Guid layoutId, Guid scheduleId);
    IReadOnlyList<ScheduleSuccessor> GetPredecessors(Guid layoutId, Guid scheduleId);

    void RegisterSequence(Guid layoutId, ScheduleSequence sequence);
    void UnregisterSequence(Guid layoutId, Guid sequenceId);
    IReadOnlyList<ScheduleSequence> GetSequences(Guid layoutId);

    /// <summary>
    /// Called by the orchestrator when an execution reaches a terminal state. Returns
    /// the ScheduleIds that should be queued next (AfterEveryTrain or matching
    /// route-assignment successors).
    /// </summary>
    IReadOnlyList<Guid> OnScheduleCompleted(Guid layoutId, Guid completedScheduleId, ScheduleCompletionContext context);

    /// <summary>
    /// For an AfterEveryTrain successor map, returns every ScheduleId that should
    /// be started once completedScheduleId finishes. Returns an empty list if no
    /// such successors exist — the orchestrator falls back to its own queue handling.
    /// </summary>
    IReadOnlyList<Guid> GetNextSchedules(Guid layoutId, Guid completedScheduleId);

    /// <summary>
    /// Called by the orchestrator (e.g. on simulate startup) to queue a sequence's
    /// first period for actual execution, after checking its RequiredServices. Returns
    /// the chosen ScheduleId, or null if RequiredServices aren't met or the picked
    /// period has no schedules.
    /// </summary>
    Guid? StartSequence(Guid layoutId, Guid sequenceId);

    SequenceState GetSequenceState(Guid layoutId, Guid sequenceId);
    /// <summary>
    /// Returns a nullable schedule id, as StartSequence does, so callers must handle null.
    /// </summary>
    Guid? AdvanceSequence(Guid layoutId, Guid sequenceId);
    void ResetSequence(Guid layoutId, Guid sequenceId);

    void RegisterGroup(Guid layoutId, ScheduleGroup group);
    /// <summary>
    /// Group members are reported one schedule at a time, and each report yields a bool.
    /// </summary>
    bool OnGroupMemberCompleted(Guid layoutId, Guid groupId, Guid scheduleId);
}
