/*
 * Runs train schedules on the server for each layout, keeping a table of layout id to execution id
 * to live execution state. A caller registers a layout, starts schedules on it and then calls Tick
 * once per simulation step. Tick hands each execution to a handler chosen by its phase, and the
 * handler moves it through waiting, running, dwelling and moving states. Running looks up the
 * current step, and BeginStep either sends a speed command and switches phase or skips straight to
 * the next step. Executions that end as Completed or Error are removed at the end of each tick.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Server-side schedule executor. Walks each registered schedule step-by-step
/// on every simulation tick and enqueues simulation commands for its train.
/// </summary>
public class ScheduleExecutionEngine : IScheduleExecutionEngine
{
    private readonly ILogger<ScheduleExecutionEngine> _logger;
    private readonly ISimulationEngine _simulationEngine;
    private readonly IScheduleRulesEngine _rulesEngine;
    /// <summary>
    /// The outer key is the layout id and the inner key is the execution id. Both levels are
    /// concurrent so that Start, Stop and Tick calls can add or remove entries while another thread
    /// is walking the inner dictionary.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, System.Collections.Concurrent.ConcurrentDictionary<Guid, ScheduleExecutionState>> _layouts = new();

    public ScheduleExecutionEngine(
        ILogger<ScheduleExecutionEngine> logger,
        ISimulationEngine simulationEngine,
        IScheduleRulesEngine rulesEngine)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
        _rulesEngine = rulesEngine;
    }

    /// <summary>
    /// TryAdd leaves an existing inner dictionary alone, so registering the same layout twice keeps
    /// its running executions.
    /// </summary>
    public void RegisterLayout(Guid layoutId)
    {
        _layouts.TryAdd(layoutId, new System.Collections.Concurrent.ConcurrentDictionary<Guid, ScheduleExecutionState>());
    }

    public void UnregisterLayout(Guid layoutId)
    {
        // Removing the layout first means later ticks find no layout and return. Marking each
        // state Stopped informs callers that still hold references to those states.
        if (_layouts.TryRemove(layoutId, out var executions))
        {
            foreach (var state in executions.Values)
            {
                state.Phase = ScheduleExecutionPhase.Stopped;
            }
        }
    }

    /// <summary>
    /// Fails with a handle instead of throwing. The layout must already be registered through
    /// RegisterLayout, or every start attempt fails.
    /// </summary>
    public ScheduleExecutionHandle StartSchedule(Guid layoutId, ScheduleExecutionRequest request)
    {
        if (!_layouts.TryGetValue(layoutId, out var executions))
        {
            return ScheduleExecutionHandle.Fail("Layout not registered for schedule execution");
        }

        // The request is rejected only when both the start block and the steps are missing. A
        // request with a start block but no steps is accepted, and it completes on its first
        // Running tick.
        if (string.IsNullOrEmpty(request.StartBlockId) && request.Steps.Count == 0)
        {
            return ScheduleExecutionHandle.Fail("Schedule must have a start block or at least one step");
        }

        // When no destination is given, the target falls back to the last step's target. For
        // example, steps [MoveTo A, MoveTo B] give B. A scheduled start time makes the execution
        // wait in WaitingForStart instead of running at once.
        var state = new ScheduleExecutionState
        {
            ScheduleId = request.ScheduleId,
            Name = request.Name,
            CurrentBlockId = request.StartBlockId,
            TargetBlockId = request.DestinationBlockId ?? request.Steps.LastOrDefault()?.TargetBlockId,
            MaxSpeedMph = request.MaxSpeedMph,
            Priority = request.Priority,
            Loop = request.Loop,
            DccAddress = request.DccAddress,
            ScheduledStartTime = request.ScheduledStartTime,
            Steps = request.Steps,
            Phase = request.ScheduledStartTime.HasValue ? ScheduleExecutionPhase.WaitingForStart : ScheduleExecutionPhase.Running
        };

        state.Log.Add(new ScheduleExecutionLogEntry
        {
            Timestamp = DateTime.UtcNow,
            Event = "Created",
            Detail = $"Schedule '{request.Name}' queued, start block: {request.StartBlockId}"
        });

        // This fails only if the same ExecutionId is already in this layout's dictionary.
        if (!executions.TryAdd(state.ExecutionId, state))
        {
            return ScheduleExecutionHandle.Fail("Failed to register execution");
        }

        _logger.LogInformation("Schedule '{Name}' ({Id}) started for layout {LayoutId}",
            request.Name, state.ExecutionId, layoutId);

        return ScheduleExecutionHandle.Ok(state.ExecutionId);
    }

    /// <summary>
    /// Unknown layout or execution ids are ignored without any result.
    /// </summary>
    public void StopSchedule(Guid layoutId, Guid executionId)
    {
        if (!_layouts.TryGetValue(layoutId, out var executions))
        {
            return;
        }

        if (!executions.TryGetValue(executionId, out var state))
        {
            return;
        }

        // The state is marked Stopped and logged before it is removed, so anyone still holding a
        // reference from GetExecutionState sees the final phase and log entry.
        state.Phase = ScheduleExecutionPhase.Stopped;
        state.Log.Add(new ScheduleExecutionLogEntry
        {
            Timestamp = DateTime.UtcNow,
            Event = "Stopped",
            Detail = $"Stopped at step {state.CurrentStepIndex}"
        });

        executions.TryRemove(executionId, out _);

        _logger.LogInformation("Schedule execution {ExecutionId} stopped for layout {LayoutId}", executionId, layoutId);
    }

    /// <summary>
    /// Unlike StopSchedule, this adds no log entry to each state and clears the dictionary in one
    /// call.
    /// </summary>
    public void StopAllSchedules(Guid layoutId)
    {
        if (!_layouts.TryGetValue(layoutId, out var executions))
        {
            return;
        }

        foreach (var state in executions.Values)
        {
            state.Phase = ScheduleExecutionPhase.Stopped;
        }

        executions.Clear();

        _logger.LogInformation("All schedules stopped for layout {LayoutId}", layoutId);
    }

    /// <summary>
    /// ToList takes a snapshot of the list, but its elements are the live state objects. The list
    /// holds every phase still stored, including WaitingForStart and Dwelling, not only Running.
    /// </summary>
    public IReadOnlyList<ScheduleExecutionState> GetRunningSchedules(Guid layoutId)
    {
        if (!_layouts.TryGetValue(layoutId, out var executions))
        {
            return Array.Empty<ScheduleExecutionState>();
        }

        return executions.Values.ToList();
    }

    public ScheduleExecutionState? GetExecutionState(Guid layoutId, Guid executionId)
    {
        if (!_layouts.TryGetValue(layoutId, out var executions))
        {
            return null;
        }

        return executions.TryGetValue(executionId, out var state) ? state : null;
    }

    /// <summary>
    /// Each call moves every execution of the layout by at most one phase handler. A step chosen on
    /// one tick usually finishes on a later tick.
    /// </summary>
    public void Tick(Guid layoutId, TimeSpan simulatedElapsed, DateTime fastClockTime)
    {
        if (!_layouts.TryGetValue(layoutId, out var executions))
        {
            return;
        }

        if (executions.IsEmpty)
        {
            return;
        }

        // Ids are collected and removed only after the loop, so every execution is ticked before
        // any finished one leaves the dictionary.
        var toRemove = new List<Guid>();

        foreach (var (id, state) in executions)
        {
            try
            {
                TickExecution(layoutId, state, simulatedElapsed, fastClockTime);

                if (state.Phase is ScheduleExecutionPhase.Completed or ScheduleExecutionPhase.Error)
                {
                    toRemove.Add(id);
                }
            }
            catch (Exception ex)
            {
                // The exception is caught per execution, so one failing schedule is marked Error
                // and dropped while the others keep ticking.
                _logger.LogError(ex, "Error ticking schedule execution {ExecutionId}", id);
                state.Phase = ScheduleExecutionPhase.Error;
                state.Log.Add(new ScheduleExecutionLogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Event = "Error",
                    Detail = ex.Message
                });
                toRemove.Add(id);
            }
        }

        foreach (var id in toRemove)
        {
            executions.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Stopped, Completed and Error have no case, so a state in one of those phases is left
    /// unchanged.
    /// </summary>
    private void TickExecution(Guid layoutId, ScheduleExecutionState state, TimeSpan simulatedElapsed, DateTime fastClockTime)
    {
        switch (state.Phase)
        {
            case ScheduleExecutionPhase.WaitingForStart:
                TickWaitingForStart(layoutId, state, fastClockTime);
                break;

            case ScheduleExecutionPhase.Running:
                TickRunning(layoutId, state, simulatedElapsed, fastClockTime);
                break;

            case ScheduleExecutionPhase.Dwelling:
                TickDwelling(layoutId, state, simulatedElapsed, fastClockTime);
                break;

            case ScheduleExecutionPhase.MovingToBlock:
                TickMovingToBlock(layoutId, state, simulatedElapsed, fastClockTime);
                break;
        }
    }

    /// <summary>
    /// The scheduled start is compared against the time of day only. With a start of 06:30, a clock
    /// at 06:29:50 keeps waiting and 06:30:00 switches to Running. The first step then begins on
    /// the next tick.
    /// </summary>
    private void TickWaitingForStart(Guid layoutId, ScheduleExecutionState state, DateTime fastClockTime)
    {
        // A state without a start time is moved to Running with no Started log entry and no
        // StartedAtFastClock.
        if (!state.ScheduledStartTime.HasValue)
        {
            state.Phase = ScheduleExecutionPhase.Running;
            return;
        }

        var startTime = state.ScheduledStartTime.Value;

        if (fastClockTime.TimeOfDay >= startTime)
        {
            state.Phase = ScheduleExecutionPhase.Running;
            state.StartedAtFastClock = fastClockTime;
            state.Log.Add(new ScheduleExecutionLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Event = "Started",
                Detail = $"Fast clock time: {fastClockTime:HH:mm:ss}"
            });
            _logger.LogDebug("Schedule '{Name}' started at fast clock {Time}", state.Name, fastClockTime);
        }
    }

    private void TickRunning(Guid layoutId, ScheduleExecutionState state, TimeSpan simulatedElapsed, DateTime fastClockTime)
    {
        if (state.Steps.Count == 0)
        {
            state.Phase = ScheduleExecutionPhase.Completed;
            state.Log.Add(new ScheduleExecutionLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Event = "Completed",
                Detail = "No steps to execute"
            });
            return;
        }

        // Reaching past the last step either wraps around or finishes, depending on Loop.
        if (state.CurrentStepIndex >= state.Steps.Count)
        {
            if (state.Loop)
            {
                // After the reset, control falls through to begin step 0 in this same tick.
                // ExecutionCount counts finished passes, so the log shows one more than it. After
                // the first pass the count becomes 1 and the log says execution #2.
                state.CurrentStepIndex = 0;
                state.ExecutionCount++;
                state.Log.Add(new ScheduleExecutionLogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Event = "Loop",
                    Detail = $"Restarting (execution #{state.ExecutionCount + 1})"
                });
            }
            else
            {
                state.Phase = ScheduleExecutionPhase.Completed;
                state.ExecutionCount++;
                state.Log.Add(new ScheduleExecutionLogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Event = "Completed",
                    Detail = $"All {state.Steps.Count} steps completed"
                });
                return;
            }
        }

        // The index is in range here, because the empty case returned earlier and the overflow
        // case either reset or returned.
        var step = state.Steps[state.CurrentStepIndex];
        BeginStep(layoutId, state, step, fastClockTime);
    }

    /// <summary>
    /// Step types are matched by exact, case-sensitive strings. The MoveTo and WaitAt branches
    /// leave a phase that waits across ticks. The Stop, SetSpeed and unknown branches advance at
    /// once and stay Running, so the next step begins on the following tick.
    /// </summary>
    private void BeginStep(Guid layoutId, ScheduleExecutionState state, ScheduleExecutionStep step, DateTime fastClockTime)
    {
        state.StepStartedAt = fastClockTime;

        switch (step.StepType)
        {
            case "MoveTo":
                // A MoveTo with no target is skipped instead of waiting for an arrival that could
                // never match.
                if (string.IsNullOrEmpty(step.TargetBlockId))
                {
                    AdvanceStep(state);
                    return;
                }

                state.TargetBlockId = step.TargetBlockId;
                state.Phase = ScheduleExecutionPhase.MovingToBlock;

                // Set speed if train is registered
                if (state.TrainId.HasValue)
                {
                    // The step's own speed overrides the schedule maximum. Commands are only
                    // enqueued when the state carries a TrainId.
                    var speed = step.SpeedMph ?? state.MaxSpeedMph;
                    _simulationEngine.EnqueueCommand(layoutId, new SetSpeedCommand
                    {
                        TrainId = state.TrainId.Value,
                        TargetSpeed = speed
                    });
                }

                state.Log.Add(new ScheduleExecutionLogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Event = "MoveTo",
                    Detail = $"Step {state.CurrentStepIndex + 1}: Moving to {step.TargetBlockId} at {step.SpeedMph ?? state.MaxSpeedMph} mph"
                });
                break;

            case "WaitAt":
                state.Phase = ScheduleExecutionPhase.Dwelling;
                // Without WaitSeconds the dwell defaults to 30 s. For example, WaitSeconds 5 gives
                // 5000 ms.
                state.DwellRemainingMs = (step.WaitSeconds ?? 30) * 1000;

                if (state.TrainId.HasValue)
                {
                    _simulationEngine.EnqueueCommand(layoutId, new SetSpeedCommand
                    {
                        TrainId = state.TrainId.Value,
                        TargetSpeed = 0
                    });
                }

                state.Log.Add(new ScheduleExecutionLogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Event = "WaitAt",
                    Detail = $"Step {state.CurrentStepIndex + 1}: Waiting {step.WaitSeconds ?? 30}s"
                });
                break;

            case "Stop":
                if (state.TrainId.HasValue)
                {
                    _simulationEngine.EnqueueCommand(layoutId, new SetSpeedCommand
                    {
                        TrainId = state.TrainId.Value,
                        TargetSpeed = 0
                    });
                }

                state.Log.Add(new ScheduleExecutionLogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Event = "Stop",
                    Detail = $"Step {state.CurrentStepIndex + 1}: Stopped"
                });
                AdvanceStep(state);
                break;

            case "SetSpeed":
                // A SetSpeed step without a speed sends nothing but still advances.
                if (state.TrainId.HasValue && step.SpeedMph.HasValue)
                {
                    _simulationEngine.EnqueueCommand(layoutId, new SetSpeedCommand
                    {
                        TrainId = state.TrainId.Value,
                        TargetSpeed = step.SpeedMph.Value
                    });
                }
                AdvanceStep(state);
                break;

            default:
                // Unknown step type — skip
                AdvanceStep(state);
                break;
        }
    }

    /// <summary>
    /// Dwell time runs on simulated elapsed time, not wall time or the fast clock's time of day.
    /// </summary>
    private void TickDwelling(Guid layoutId, ScheduleExecutionState state, TimeSpan simulatedElapsed, DateTime fastClockTime)
    {
        // A Dwelling state with no remaining time counts as already expired.
        if (state.DwellRemainingMs == null)
        {
            AdvanceStep(state);
            state.Phase = ScheduleExecutionPhase.Running;
            return;
        }

        // The elapsed time is cut to whole milliseconds. With 30000 ms left and 100 ms simulated
        // per tick, the dwell ends on the 300th tick.
        state.DwellRemainingMs -= (int)simulatedElapsed.TotalMilliseconds;
        if (state.DwellRemainingMs <= 0)
        {
            state.DwellRemainingMs = null;
            state.Log.Add(new ScheduleExecutionLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Event = "DwellComplete",
                Detail = $"Dwell time expired at step {state.CurrentStepIndex + 1}"
            });
            AdvanceStep(state);
            // The phase is set after AdvanceStep because AdvanceStep never changes the phase.
            // Running then begins the next step on the following tick.
            state.Phase = ScheduleExecutionPhase.Running;
        }
    }

    /// <summary>
    /// Arrival is polled from the simulation's train list on each tick.
    /// </summary>
    private void TickMovingToBlock(Guid layoutId, ScheduleExecutionState state, TimeSpan simulatedElapsed, DateTime fastClockTime)
    {
        // Check if train has arrived
        if (state.TrainId.HasValue)
        {
            var simState = _simulationEngine.GetState(layoutId);
            // If the simulation state or the train is missing, the execution stays in
            // MovingToBlock and is checked again next tick.
            if (simState != null)
            {
                var train = simState.VirtualTrains.FirstOrDefault(t => t.Id == state.TrainId.Value);
                if (train != null)
                {
                    // Update current block
                    state.CurrentBlockId = train.CurrentBlockId;

                    // Check if train has reached target
                    if (string.Equals(train.CurrentBlockId, state.TargetBlockId, StringComparison.OrdinalIgnoreCase))
                    {
                        state.Log.Add(new ScheduleExecutionLogEntry
                        {
                            Timestamp = DateTime.UtcNow,
                            Event = "ArrivedAtBlock",
                            Detail = $"Train arrived at {state.TargetBlockId}"
                        });
                        AdvanceStep(state);
                        state.Phase = ScheduleExecutionPhase.Running;
                    }
                }
            }
        }
        else
        {
            // No train registered — advance step
            AdvanceStep(state);
            // Without a train there is nothing to wait for, so the move counts as done at once.
            state.Phase = ScheduleExecutionPhase.Running;
        }
    }

    /// <summary>
    /// Clears the timers of the step being left, so a later WaitAt or TickDwelling starts from
    /// fresh values. Callers set the phase themselves.
    /// </summary>
    private static void AdvanceStep(ScheduleExecutionState state)
    {
        state.CurrentStepIndex++;
        state.StepStartedAt = null;
        state.DwellRemainingMs = null;
    }
}
