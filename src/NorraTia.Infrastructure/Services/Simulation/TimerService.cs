/*
 * Keeps timers in memory per layout. Each layout's definitions and run state sit in two concurrent
 * maps keyed first by layout id and then by timer name, and a third map holds that layout's event
 * callbacks. Registration fills both maps. Start, Stop, Reset and Cancel change the state and
 * raise events. ProcessTick must be called with the elapsed time; it counts running timers down,
 * fires expiry actions and events, and re-arms repeating timers. Actions go to the optional
 * dispatch service, and callbacks receive events from a snapshot taken under a lock.
 */
using System.Collections.Concurrent;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Simulation;

public class TimerService : ITimerService
{
    private readonly ILogger<TimerService> _logger;
    /// <summary>
    /// When this is null, timer actions are skipped, but subscriber events are still raised.
    /// </summary>
    private readonly IActionDispatchService? _actionDispatch;

    /// <summary>
    /// Shares keys with _states. GetInternalState can add a state entry without a definition, and
    /// ProcessTick skips such entries when they expire.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, TimerDefinition>> _definitions = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, InternalTimerState>> _states = new();
    /// <summary>
    /// Each list is guarded by locking the list itself, both in Subscribe and in NotifySubscribers.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<Action<TimerEvent>>> _subscribers = new();
    /// <summary>
    /// Static, so every TimerService instance shares one generator; only ComputeDuration reads it.
    /// </summary>
    private static readonly Random _random = new();

    /// <summary>
    /// Mutable countdown for one timer. RemainingTime can go to zero or below during the tick that
    /// fires it.
    /// </summary>
    private class InternalTimerState
    {
        public bool IsRunning { get; set; }
        public TimeSpan RemainingTime { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public int FireCount { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? LastFiredAtUtc { get; set; }
    }

    public TimerService(ILogger<TimerService> logger, IActionDispatchService? actionDispatch = null)
    {
        _logger = logger;
        _actionDispatch = actionDispatch;
    }

    public TimerDefinition RegisterTimer(Guid layoutId, TimerRegistration request)
    {
        // Missing min and max delays fall back to DurationMs, so a RandomDelay timer without
        // bounds fails the Min < Max check in ComputeDuration and runs for a fixed time. A missing
        // MaxRepeats becomes 0, which ProcessTick treats as unlimited.
        var timer = new TimerDefinition
        {
            Name = request.Name,
            Mode = request.Mode,
            DurationMs = request.DurationMs,
            MinDelayMs = request.MinDelayMs ?? request.DurationMs,
            MaxDelayMs = request.MaxDelayMs ?? request.DurationMs,
            MaxRepeats = request.MaxRepeats ?? 0,
            AutoStart = request.AutoStart,
            OnExpiryActions = request.OnExpiryActions,
            OnStartActions = request.OnStartActions ?? new List<PanelBoundAction>(),
            OnCancelActions = request.OnCancelActions ?? new List<PanelBoundAction>()
        };

        var layoutTimers = _definitions.GetOrAdd(layoutId, _ => new());
        // Registering a name again replaces the definition, and the next statement replaces its
        // state, so FireCount returns to zero.
        layoutTimers[timer.Name] = timer;

        var layoutStates = _states.GetOrAdd(layoutId, _ => new());
        // StartTimer draws a new duration, so for a RandomDelay timer this first draw only applies
        // until the timer is started.
        var initialDuration = ComputeDuration(timer);
        layoutStates[timer.Name] = new InternalTimerState
        {
            RemainingTime = initialDuration,
            TotalDuration = initialDuration
        };

        _logger.LogInformation("Registered timer {Name} ({Mode}, {DurationMs}ms)", timer.Name, timer.Mode, timer.DurationMs);

        // Auto-start runs OnStartActions and raises Started before this method returns.
        if (request.AutoStart)
            StartTimer(layoutId, timer.Name);

        return timer;
    }

    /// <summary>
    /// Unknown names are ignored. No event is raised and no cancel actions run.
    /// </summary>
    public void UnregisterTimer(Guid layoutId, string timerName)
    {
        if (_definitions.TryGetValue(layoutId, out var timers))
            timers.TryRemove(timerName, out _);
        if (_states.TryGetValue(layoutId, out var states))
            states.TryRemove(timerName, out _);
    }

    public TimerDefinition? GetTimer(Guid layoutId, string timerName)
    {
        return _definitions.TryGetValue(layoutId, out var timers) && timers.TryGetValue(timerName, out var def)
            ? def
            : null;
    }

    public IReadOnlyList<TimerDefinition> GetTimers(Guid layoutId)
    {
        return _definitions.TryGetValue(layoutId, out var timers)
            ? timers.Values.ToList()
            : Array.Empty<TimerDefinition>();
    }

    // ── Control operations ──────────────────────────────────────

    public TimerActionResult StartTimer(Guid layoutId, string timerName)
    {
        var def = GetTimer(layoutId, timerName);
        if (def == null) return TimerActionResult.Fail("Timer not found");

        // Creates an empty state entry if none exists.
        var state = GetInternalState(layoutId, timerName);
        // Starting always re-arms to a full duration, even if the timer is already running or was
        // stopped part-way; FireCount is kept.
        var duration = ComputeDuration(def);
        state.IsRunning = true;
        state.RemainingTime = duration;
        state.TotalDuration = duration;
        state.StartedAtUtc = DateTime.UtcNow;

        DispatchActions(layoutId, def.OnStartActions);
        NotifySubscribers(layoutId, new TimerEvent { TimerName = timerName, EventType = TimerEventType.Started, FireCount = state.FireCount });

        return TimerActionResult.Ok();
    }

    public TimerActionResult StopTimer(Guid layoutId, string timerName)
    {
        var def = GetTimer(layoutId, timerName);
        if (def == null) return TimerActionResult.Fail("Timer not found");

        var state = GetInternalState(layoutId, timerName);
        // RemainingTime is kept, but it is only informational, because StartTimer resets it.
        // Unlike CancelTimer, no actions are dispatched.
        state.IsRunning = false;

        NotifySubscribers(layoutId, new TimerEvent { TimerName = timerName, EventType = TimerEventType.Stopped, FireCount = state.FireCount });
        return TimerActionResult.Ok();
    }

    public TimerActionResult ResetTimer(Guid layoutId, string timerName)
    {
        var def = GetTimer(layoutId, timerName);
        if (def == null) return TimerActionResult.Fail("Timer not found");

        var state = GetInternalState(layoutId, timerName);
        var duration = ComputeDuration(def);
        state.IsRunning = false;
        state.RemainingTime = duration;
        state.TotalDuration = duration;
        // Clears the count and leaves the timer stopped; no actions run, and the Reset event
        // carries the default FireCount.
        state.FireCount = 0;

        NotifySubscribers(layoutId, new TimerEvent { TimerName = timerName, EventType = TimerEventType.Reset });
        return TimerActionResult.Ok();
    }

    public TimerActionResult CancelTimer(Guid layoutId, string timerName)
    {
        var def = GetTimer(layoutId, timerName);
        if (def == null) return TimerActionResult.Fail("Timer not found");

        var state = GetInternalState(layoutId, timerName);
        state.IsRunning = false;

        DispatchActions(layoutId, def.OnCancelActions);
        NotifySubscribers(layoutId, new TimerEvent { TimerName = timerName, EventType = TimerEventType.Cancelled, FireCount = state.FireCount });

        return TimerActionResult.Ok();
    }

    // ── State queries ───────────────────────────────────────────

    public TimerState GetTimerState(Guid layoutId, string timerName)
    {
        var def = GetTimer(layoutId, timerName);
        // Querying an unknown name creates an empty state entry and reports OneShot mode with zero
        // times.
        var state = GetInternalState(layoutId, timerName);

        // MaxRepeats is reported as null when it is 0 (unlimited) or the definition is missing.
        return new TimerState
        {
            TimerName = timerName,
            Mode = def?.Mode ?? TimerMode.OneShot,
            IsRunning = state.IsRunning,
            RemainingTime = state.RemainingTime,
            TotalDuration = state.TotalDuration,
            FireCount = state.FireCount,
            MaxRepeats = def?.MaxRepeats > 0 ? def.MaxRepeats : null,
            StartedAtUtc = state.StartedAtUtc,
            LastFiredAtUtc = state.LastFiredAtUtc
        };
    }

    public IReadOnlyList<TimerState> GetRunningTimers(Guid layoutId)
    {
        return GetAllTimerStates(layoutId).Where(t => t.IsRunning).ToList();
    }

    public IReadOnlyList<TimerState> GetAllTimerStates(Guid layoutId)
    {
        // GetOrAdd leaves an empty definition map behind for an unknown layout.
        var defs = _definitions.GetOrAdd(layoutId, _ => new());
        return defs.Keys.Select(name => GetTimerState(layoutId, name)).ToList();
    }

    // ── Tick processing ─────────────────────────────────────────

    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        if (!_states.TryGetValue(layoutId, out var states)) return;
        if (!_definitions.TryGetValue(layoutId, out var timers)) return;

        // Iterates a snapshot, so callbacks run during the loop can register or unregister timers
        // without breaking enumeration.
        foreach (var (name, state) in states.ToArray())
        {
            if (!state.IsRunning) continue;

            // Example: 300ms remaining and a 500ms tick leaves -200ms, so the timer fires. The
            // overshoot is dropped because repeats re-arm to a full duration, and a timer fires at
            // most once per tick however large elapsed is.
            state.RemainingTime -= elapsed;

            if (state.RemainingTime > TimeSpan.Zero) continue;

            // Timer expired
            if (!timers.TryGetValue(name, out var def)) continue;

            // The count is raised before the event, so the first firing reports FireCount 1.
            state.FireCount++;
            state.LastFiredAtUtc = DateTime.UtcNow;

            // Execute expiry actions
            DispatchActions(layoutId, def.OnExpiryActions);

            // Only Repeating reports RepeatFired. RandomDelay and other modes report Expired and
            // stop below, like a one-shot timer.
            var eventType = def.Mode == TimerMode.Repeating
                ? TimerEventType.RepeatFired
                : TimerEventType.Expired;

            NotifySubscribers(layoutId, new TimerEvent
            {
                TimerName = name,
                EventType = eventType,
                FireCount = state.FireCount
            });

            // Handle repeating timers
            if (def.Mode == TimerMode.Repeating)
            {
                // Example with MaxRepeats 3: firings 1 and 2 re-arm. On firing 3 the timer stops,
                // and subscribers get RepeatFired followed by Expired in the same tick.
                if (def.MaxRepeats > 0 && state.FireCount >= def.MaxRepeats)
                {
                    state.IsRunning = false;
                    NotifySubscribers(layoutId, new TimerEvent
                    {
                        TimerName = name,
                        EventType = TimerEventType.Expired,
                        FireCount = state.FireCount
                    });
                }
                else
                {
                    // Restart for next repeat
                    var duration = ComputeDuration(def);
                    // A new duration is drawn for each repeat.
                    state.RemainingTime = duration;
                    state.TotalDuration = duration;
                }
            }
            else
            {
                // One-shot: stop running
                state.IsRunning = false;
            }
        }
    }

    // ── Subscriptions ───────────────────────────────────────────

    public IDisposable Subscribe(Guid layoutId, Action<TimerEvent> callback)
    {
        var subs = _subscribers.GetOrAdd(layoutId, _ => new());
        // List<T> is not thread-safe, so every access locks the list itself.
        lock (subs) subs.Add(callback);
        // Disposing removes one occurrence of the callback; a delegate subscribed twice needs two
        // disposals.
        return new Unsubscriber(() => { lock (subs) subs.Remove(callback); });
    }

    // ── Helpers ─────────────────────────────────────────────────

    private InternalTimerState GetInternalState(Guid layoutId, string timerName)
    {
        var layoutStates = _states.GetOrAdd(layoutId, _ => new());
        // A state created here is not running and has zero remaining time.
        return layoutStates.GetOrAdd(timerName, _ => new InternalTimerState());
    }

    private static TimeSpan ComputeDuration(TimerDefinition def)
    {
        // Random.Next excludes its upper bound, so the +1 makes MaxDelayMs reachable. Example: Min
        // 100 and Max 200 give 100 to 200 inclusive. When Min is not below Max, DurationMs is used
        // instead.
        if (def.Mode == TimerMode.RandomDelay && def.MinDelayMs < def.MaxDelayMs)
            return TimeSpan.FromMilliseconds(_random.Next(def.MinDelayMs, def.MaxDelayMs + 1));
        return TimeSpan.FromMilliseconds(def.DurationMs);
    }

    private void DispatchActions(Guid layoutId, List<PanelBoundAction> actions)
    {
        // Empty lists return early, so the dispatch service is never called with no actions.
        if (actions.Count == 0) return;
        _actionDispatch?.ExecuteActions(layoutId, actions, null);
    }

    private void NotifySubscribers(Guid layoutId, TimerEvent evt)
    {
        if (!_subscribers.TryGetValue(layoutId, out var subs)) return;
        Action<TimerEvent>[] snapshot;
        // The copy is made under the lock and invoked outside it, so a callback can subscribe or
        // dispose without changing the list mid-iteration or blocking other callers.
        lock (subs) snapshot = subs.ToArray();
        foreach (var cb in snapshot)
        {
            // A throwing callback is logged, and the remaining callbacks still receive the event.
            try { cb(evt); }
            catch (Exception ex) { _logger.LogWarning(ex, "Timer subscriber error"); }
        }
    }

    /// <summary>
    /// Runs the given removal action on each Dispose call.
    /// </summary>
    private class Unsubscriber : IDisposable
    {
        private readonly Action _onDispose;
        public Unsubscriber(Action onDispose) => _onDispose = onDispose;
        public void Dispose() => _onDispose();
    }
}
