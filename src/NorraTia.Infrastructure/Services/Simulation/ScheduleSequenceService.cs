/*
 * Keeps per-layout scheduling links in memory: successor links between schedules, ordered
 * multi-step sequences, and groups whose members must all finish. OnScheduleCompleted is the main
 * entry point. It returns the successor schedule ids that pass their conditions, and it moves on
 * any running sequence that was waiting on the finished schedule and has AutoAdvance set. Group
 * completion is reported separately through OnGroupMemberCompleted. Every store is keyed by layout
 * id. Sequence state exists only after StartSequence, so AdvanceSequence does nothing for a
 * sequence that was never started.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using System.Collections.Concurrent;
namespace NorraTia.Infrastructure.Services.Simulation;
/// <summary>
/// In-memory implementation of schedule sequencing.
/// Handles successors, multi-step sequences, and group dependencies.
/// </summary>
public class ScheduleSequenceService: IScheduleSequenceService
{
    private readonly ILogger<ScheduleSequenceService> _logger;
    /// <summary>
    /// Used only in OnScheduleCompleted, to evaluate successor conditions against the layout.
    /// </summary>
    private readonly IConditionsEngine _conditionsEngine;
    // Stores: layoutId → successor definitions
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ScheduleSuccessor>> _successors = new();
    // Stores: layoutId → sequence definitions
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ScheduleSequence>> _sequences = new();
    // Stores: (layoutId, sequenceId) → execution state
    private readonly ConcurrentDictionary<(Guid LayoutId, Guid SequenceId), SequenceState> _sequenceStates = new();
    // Stores: layoutId → group definitions
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ScheduleGroup>> _groups = new();
    // Stores: (layoutId, groupId) → set of completed member IDs
    private readonly ConcurrentDictionary<(Guid LayoutId, Guid GroupId), HashSet<Guid>> _groupCompletions = new();
    public ScheduleSequenceService(ILogger<ScheduleSequenceService> logger,IConditionsEngine conditionsEngine)
    {
        _logger = logger;
        _conditionsEngine = conditionsEngine;
    }
    #region Successors
    /// <summary>
    /// The layout bucket is created on first use, and a successor with an existing Id replaces the
    /// old entry.
    /// </summary>
    public void AddSuccessor(Guid layoutId,ScheduleSuccessor successor)
    {
        var layoutSuccessors = _successors.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, ScheduleSuccessor>());
        layoutSuccessors.AddOrUpdate(successor.Id, successor, (_, _) => successor);
        _logger.LogDebug("Added successor {SuccessorId}: {Source} → {Target} for layout {LayoutId}",
            successor.Id,successor.SourceScheduleId,successor.SuccessorScheduleId,layoutId);
    }
    /// <summary>
    /// An unknown layout or successor id is silently ignored, and the layout bucket stays in place
    /// even when it becomes empty.
    /// </summary>
    public void RemoveSuccessor(Guid layoutId,Guid successorId)
    {
        if(_successors.TryGetValue(layoutId,out var layoutSuccessors))
        {
            layoutSuccessors.TryRemove(successorId,out _);
        }
    }
    /// <summary>
    /// Returns a new list ordered by ascending Priority, so callers can iterate it while other
    /// threads change the store. An unknown layout gives an empty list.
    /// </summary>
    public IReadOnlyList<ScheduleSuccessor> GetSuccessors(Guid layoutId,Guid scheduleId)
    {
        if(!_successors.TryGetValue(layoutId,out var layoutSuccessors))
            return Array.Empty<ScheduleSuccessor>();
        return layoutSuccessors.Values
            .Where(s => s.SourceScheduleId == scheduleId)
            .OrderBy(s => s.Priority)
            .ToList();
    }
    /// <summary>
    /// Same filter and ordering as GetSuccessors, but matched on the target schedule instead of the
    /// source.
    /// </summary>
    public IReadOnlyList<ScheduleSuccessor> GetPredecessors(Guid layoutId,Guid scheduleId)
    {
        if(!_successors.TryGetValue(layoutId,out var layoutSuccessors))
            return Array.Empty<ScheduleSuccessor>();
        return layoutSuccessors.Values
            .Where(s => s.SuccessorScheduleId == scheduleId)
            .OrderBy(s => s.Priority)
            .ToList();
    }
    #endregion
    #region Sequences
    /// <summary>
    /// Replacing a sequence with the same Id leaves any existing entry in _sequenceStates
    /// untouched, so its step index then points into the new Steps list.
    /// </summary>
    public void RegisterSequence(Guid layoutId,ScheduleSequence sequence)
    {
        var layoutSequences = _sequences.GetOrAdd(layoutId, _ => new());
        layoutSequences.AddOrUpdate(sequence.Id, sequence, (_, _) => sequence);
        _logger.LogDebug("Registered sequence '{Name}' ({Steps} steps) for layout {LayoutId}",
            sequence.Name,sequence.Steps.Count,layoutId);
    }
    /// <summary>
    /// The execution state is removed even when the layout has no sequence bucket.
    /// </summary>
    public void UnregisterSequence(Guid layoutId,Guid sequenceId)
    {
        if(_sequences.TryGetValue(layoutId,out var layoutSequences))
        {
            layoutSequences.TryRemove(sequenceId,out _);
        }
        _sequenceStates.TryRemove((layoutId,sequenceId),out _);
    }
    public IReadOnlyList<ScheduleSequence> GetSequences(Guid layoutId)
    {
        if(!_sequences.TryGetValue(layoutId,out var layoutSequences))
            return Array.Empty<ScheduleSequence>();
        return layoutSequences.Values.ToList();
    }
    #endregion
    #region Completion Processing
    /// <summary>
    /// The returned ids are only a list. Successor Delay is logged but not applied here, and the
    /// successors are returned in Priority order.
    /// </summary>
    public IReadOnlyList<Guid> OnScheduleCompleted(Guid layoutId,Guid completedScheduleId,
        ScheduleCompletionContext context)
    {
        var triggeredSchedules = new List<Guid>();
        // Check successors for this completed schedule
        foreach(var successor in GetSuccessors(layoutId,completedScheduleId))
        {
            // Skip one-shot successors that already fired
            if(successor.OneShot && successor.HasTriggered)
                continue;
            // Evaluate condition if present
            if(successor.Condition != null)
            {
                // A failed condition skips the successor without marking it triggered, so a
                // one-shot successor can still fire on a later completion.
                if(!_conditionsEngine.EvaluateCondition(layoutId,successor.Condition))
                {
                    continue;
                }
            }
            // Queue the successor for execution
            triggeredSchedules.Add(successor.SuccessorScheduleId);
            // This changes the shared successor object, so GetNextSchedules and later completions
            // both see it. The flag only has an effect for OneShot successors.
            successor.HasTriggered = true;
            _logger.LogInformation("Schedule {Completed} completed → triggering successor {Next} (delay: {Delay})",
                completedScheduleId,successor.SuccessorScheduleId,successor.Delay);
        }
        // Check if this completed schedule is a step in any active sequence
        AdvanceSequencesForSchedule(layoutId,completedScheduleId);
        // Groups are handled separately. See OnGroupMemberCompleted.
        return triggeredSchedules;
    }
    /// <summary>
    /// A read-only preview: it applies the one-shot filter but evaluates no conditions and marks
    /// nothing as triggered.
    /// </summary>
    public IReadOnlyList<Guid> GetNextSchedules(Guid layoutId,Guid completedScheduleId)
    {
        return GetSuccessors(layoutId,completedScheduleId)
            .Where(s => !s.OneShot || !s.HasTriggered)
            .Select(s => s.SuccessorScheduleId)
            .ToList();
    }
    #endregion
    #region Multi-Step Sequences
    /// <summary>
    /// Returns null for an unknown layout, an unknown sequence or an empty Steps list. Otherwise it
    /// replaces any previous state with a new one at step 0 and returns the first step's schedule
    /// id.
    /// </summary>
    public Guid? StartSequence(Guid layoutId,Guid sequenceId)
    {
        if(!_sequences.TryGetValue(layoutId,out var layoutSequences))
            return null;
        if(!layoutSequences.TryGetValue(sequenceId,out var sequence))
            return null;
        if(sequence.Steps.Count == 0)
            return null;
        _sequenceStates[(layoutId,sequenceId)] = new SequenceState
        {
            SequenceId = sequenceId,
            CurrentStepIndex = 0,
            CurrentScheduleId = sequence.Steps[0],
            IsRunning = true,
            StartedAt = DateTime.UtcNow,
            LastAdvancedAt = DateTime.UtcNow
        };
        _logger.LogInformation("Started sequence '{Name}' at step 0 (schedule {ScheduleId})",
            sequence.Name,sequence.Steps[0]);
        return sequence.Steps[0];
    }
    public SequenceState? GetSequenceState(Guid layoutId,Guid sequenceId)
    {
        return _sequenceStates.TryGetValue((layoutId,sequenceId),out var state) ? state : null;
    }
    /// <summary>
    /// Returns the next step's schedule id. It returns null when no state exists, the definition is
    /// gone, the sequence is stopped or complete, or the sequence ends on this call.
    /// </summary>
    public Guid? AdvanceSequence(Guid layoutId,Guid sequenceId)
    {
        if(!_sequenceStates.TryGetValue((layoutId,sequenceId),out var state))
            return null;
        if(!_sequences.TryGetValue(layoutId,out var layoutSequences))
            return null;
        if(!layoutSequences.TryGetValue(sequenceId,out var sequence))
            return null;
        if(!state.IsRunning || state.IsComplete)
            return null;
        // Advance to next step
        int nextIndex = state.CurrentStepIndex + 1;
        // For example, with 3 steps and CurrentStepIndex 2, nextIndex is 3, which is at least 3,
        // so the end-of-list handling below runs.
        if(nextIndex >= sequence.Steps.Count)
        {
            if(sequence.IsCircular)
            {
                state.LoopsCompleted++;
                // A MaxLoops of zero or less means the sequence loops without limit. With MaxLoops
                // 2, the first wrap sets LoopsCompleted to 1 and goes back to step 0. The second
                // wrap reaches 2, so the sequence completes and the call returns null.
                if(sequence.MaxLoops > 0 && state.LoopsCompleted >= sequence.MaxLoops)
                {
                    state.IsRunning = false;
                    state.IsComplete = true;
                    _logger.LogInformation("Sequence '{Name}' completed after {Loops} loops",
                        sequence.Name,state.LoopsCompleted);
                    return null;
                }
                nextIndex = 0;
                _logger.LogDebug("Sequence '{Name}' looping back to step 0 (loop {Loop})",
                    sequence.Name,state.LoopsCompleted);
            } else
            {
                state.IsRunning = false;
                state.IsComplete = true;
                _logger.LogInformation("Sequence '{Name}' completed all {Steps} steps",
                    sequence.Name,sequence.Steps.Count);
                return null;
            }
        }
        // The state is changed in place without a lock, so callers that read it through
        // GetSequenceState see the update.
        state.CurrentStepIndex = nextIndex;
        state.CurrentScheduleId = sequence.Steps[nextIndex];
        state.LastAdvancedAt = DateTime.UtcNow;
        _logger.LogDebug("Sequence '{Name}' advanced to step {Step} (schedule {ScheduleId})",
            sequence.Name,nextIndex,sequence.Steps[nextIndex]);
        return sequence.Steps[nextIndex];
    }
    /// <summary>
    /// Keeps the state entry but marks it not running. AdvanceSequence and auto-advance then ignore
    /// it until StartSequence creates fresh state. An unknown key is a no-op.
    /// </summary>
    public void ResetSequence(Guid layoutId,Guid sequenceId)
    {
        if(_sequenceStates.TryGetValue((layoutId,sequenceId),out var state))
        {
            state.CurrentStepIndex = 0;
            state.LoopsCompleted = 0;
            state.IsRunning = false;
            state.IsComplete = false;
            state.CurrentScheduleId = null;
            state.LastAdvancedAt = null;
        }
    }
    #endregion
    #region Groups
    /// <summary>
    /// Registering a group again also clears the members it had already recorded as complete.
    /// </summary>
    public void RegisterGroup(Guid layoutId,ScheduleGroup group)
    {
        var layoutGroups = _groups.GetOrAdd(layoutId, _ => new());
        layoutGroups.AddOrUpdate(group.Id, group, (_, _) => group);
        _groupCompletions[(layoutId,group.Id)] = new HashSet<Guid>();
    }
    /// <summary>
    /// Returns false for an unknown layout or group and for a schedule that is not a member.
    /// Returns true only on the call that completes the whole group.
    /// </summary>
    public bool OnGroupMemberCompleted(Guid layoutId,Guid groupId,Guid scheduleId)
    {
        if(!_groups.TryGetValue(layoutId,out var layoutGroups))
            return false;
        if(!layoutGroups.TryGetValue(groupId,out var group))
            return false;
        if(!group.MemberScheduleIds.Contains(scheduleId))
            return false;
        // GetOrAdd covers the case where the completion set is missing for a registered group.
        var completions = _groupCompletions.GetOrAdd((layoutId,groupId), _ => new HashSet<Guid>());
        // HashSet is not thread-safe, so concurrent completions for the same group are serialised
        // on the set itself.
        lock(completions)
        {
            // A member that reports twice is counted once, because the set ignores duplicates.
            completions.Add(scheduleId);
            // Check if all members have completed
            bool allComplete = group.MemberScheduleIds.All(m => completions.Contains(m));
            // Only the log refers to SuccessorScheduleIds. The group's successors are not started
            // here, so the caller acts on the true result.
            if(allComplete)
            {
                _logger.LogInformation("Group '{Name}' all members completed. Triggering {Count} successors.",
                    group.Name,group.SuccessorScheduleIds.Count);
                // Reset for next cycle
                completions.Clear();
            }
            return allComplete;
        }
    }
    #endregion
    #region Private Helpers
    /// <summary>
    /// Scans the states of every layout and filters by layoutId. Enumerating a ConcurrentDictionary
    /// tolerates changes made during the scan.
    /// </summary>
    private void AdvanceSequencesForSchedule(Guid layoutId,Guid completedScheduleId)
    {
        foreach(var kvp in _sequenceStates)
        {
            var (lid,seqId) = kvp.Key;
            var state = kvp.Value;
            if(lid != layoutId || !state.IsRunning)
                continue;
            // Check if the completed schedule is the current step
            if(state.CurrentScheduleId == completedScheduleId)
            {
                // Only advance if auto-advance is enabled
                if(_sequences.TryGetValue(layoutId,out var sequences) &&
                    sequences.TryGetValue(seqId,out var sequence) &&
                    sequence.AutoAdvance)
                {
                    // The next step id returned here is discarded, so OnScheduleCompleted does not
                    // include it in its triggered list.
                    AdvanceSequence(layoutId,seqId);
                }
            }
        }
    }
    #endregion
}
