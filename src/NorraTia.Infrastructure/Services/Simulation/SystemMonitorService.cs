/*
 * Keeps monitor definitions, subscriptions, bounded event logs and last-seen values in concurrent
 * dictionaries, grouped by layout or monitor id. Poll picks one of five pollers by the monitor's
 * type and wraps the resulting entries in a snapshot. Feedback and variable pollers read live
 * state from the simulation engine or variables service and compare it with values stored for that
 * monitor. Keyboard, operation and condition pollers only read the per-layout logs filled by the
 * Log methods and TestCondition. ProcessTick ties these together by polling each enabled monitor
 * that has subscribers and passing the snapshot to their callbacks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Monitoring and diagnostics service for simulation layouts.
/// Implements Feedback, Keyboard, Operations, Conditions, and Variables monitor panels.
/// </summary>
public class SystemMonitorService : ISystemMonitorService
{
    private readonly ILogger<SystemMonitorService> _logger;
    private readonly ISimulationEngine _simulationEngine;
    private readonly IConditionsEngine _conditionsEngine;
    private readonly IVariablesAndMacrosService _variablesService;

    /// <summary>
    /// Outer key is the layout id and inner key is the monitor id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, MonitorDefinition>> _monitors = new();
    /// <summary>
    /// Flat across all layouts and keyed by subscription id, so finding the subscribers of a
    /// monitor means scanning every value.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MonitorSubscription> _subscriptions = new();
    /// <summary>
    /// One plain list per layout and monitor type; each list is locked on itself in the log
    /// helpers, because List is not thread-safe.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<MonitorType, List<object>>> _logs = new();
    /// <summary>
    /// Keyed by monitor id rather than layout; inner keys are the entry keys such as "sensor:3" or
    /// "var:Speed".
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, object?>> _previousValues = new();

    public SystemMonitorService(
        ILogger<SystemMonitorService> logger,
        ISimulationEngine simulationEngine,
        IConditionsEngine conditionsEngine,
        IVariablesAndMacrosService variablesService)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
        _conditionsEngine = conditionsEngine;
        _variablesService = variablesService;
    }

    #region Monitor Lifecycle

    public Guid CreateMonitor(Guid layoutId, MonitorDefinition definition)
    {
        // A definition whose Id is already present on the layout overwrites the old one without a
        // warning.
        _monitors.GetOrAdd(layoutId, _ => new())[definition.Id] = definition;
        _logger.LogInformation("Created {Type} monitor '{Name}' on layout {LayoutId}",
            definition.Type, definition.Name, layoutId);
        return definition.Id;
    }

    public void RemoveMonitor(Guid layoutId, Guid monitorId)
    {
        if (_monitors.TryGetValue(layoutId, out var monitors))
            monitors.TryRemove(monitorId, out _);
        // Previous values and subscriptions are cleared even when the layout or monitor was not
        // found.
        _previousValues.TryRemove(monitorId, out _);
        // Subscriptions are matched on monitor id alone, whatever layout they were created for;
        // ToList fixes the set before removing.
        foreach (var sub in _subscriptions.Values.Where(s => s.MonitorId == monitorId).ToList())
            _subscriptions.TryRemove(sub.SubscriptionId, out _);
    }

    public MonitorDefinition? GetMonitor(Guid layoutId, Guid monitorId)
        => _monitors.TryGetValue(layoutId, out var monitors) && monitors.TryGetValue(monitorId, out var def) ? def : null;

    public IReadOnlyList<MonitorDefinition> GetMonitors(Guid layoutId)
        => _monitors.TryGetValue(layoutId, out var monitors) ? monitors.Values.ToList() : Array.Empty<MonitorDefinition>();

    public IReadOnlyList<MonitorDefinition> GetMonitors(Guid layoutId, MonitorType type)
        => GetMonitors(layoutId).Where(m => m.Type == type).ToList();

    public MonitorSnapshot Poll(Guid layoutId, Guid monitorId)
    {
        var monitor = GetMonitor(layoutId, monitorId);
        // An unknown monitor yields a snapshot holding only its id, with Type and Entries left at
        // their defaults.
        if (monitor is null)
            return new MonitorSnapshot { MonitorId = monitorId };

        var entries = monitor.Type switch
        {
            MonitorType.Feedback => PollFeedback(layoutId, monitorId, monitor),
            MonitorType.Keyboard => PollKeyboard(layoutId, monitorId, monitor),
            MonitorType.Operation => PollOperations(layoutId, monitorId, monitor),
            MonitorType.Condition => PollConditions(layoutId, monitorId, monitor),
            MonitorType.Variable => PollVariables(layoutId, monitorId, monitor),
            _ => new List<MonitorDataEntry>()
        };

        return new MonitorSnapshot { MonitorId = monitorId, Type = monitor.Type, Entries = entries };
    }

    public Guid Subscribe(Guid layoutId, Guid monitorId, Action<MonitorSnapshot> onUpdate)
    {
        // The monitor is not checked here, so a subscription to a missing monitor is kept and
        // simply never fires.
        var subId = Guid.NewGuid();
        _subscriptions[subId] = new MonitorSubscription
        {
            SubscriptionId = subId, LayoutId = layoutId, MonitorId = monitorId, OnUpdate = onUpdate
        };
        return subId;
    }

    public void Unsubscribe(Guid subscriptionId) => _subscriptions.TryRemove(subscriptionId, out _);

    /// <summary>Process a tick: poll enabled monitors and notify subscribers.</summary>
    public void ProcessTick(Guid layoutId)
    {
        if (!_monitors.TryGetValue(layoutId, out var monitors))
            return;

        foreach (var monitor in monitors.Values.Where(m => m.IsEnabled))
        {
            var subs = _subscriptions.Values.Where(s => s.LayoutId == layoutId && s.MonitorId == monitor.Id).ToList();
            // Monitors with no subscribers are not polled, so their previous values stay unchanged
            // until someone subscribes.
            if (subs.Count == 0)
                continue;

            // One snapshot is built per monitor and shared by all of its subscribers.
            var snapshot = Poll(layoutId, monitor.Id);
            foreach (var sub in subs)
            {
                // A throwing callback is logged at debug level and does not stop the remaining
                // subscribers or monitors.
                try { sub.OnUpdate(snapshot); }
                catch (Exception ex) { _logger.LogDebug(ex, "Error in monitor subscription callback"); }
            }
        }
    }

    private class MonitorSubscription
    {
        public Guid SubscriptionId { get; init; }
        public Guid LayoutId { get; init; }
        public Guid MonitorId { get; init; }
        public Action<MonitorSnapshot> OnUpdate { get; init; } = _ => { };
    }

    #endregion

    #region Feedback Monitor

    /// <summary>Get all feedback sensor states for a layout.</summary>
    public IReadOnlyList<FeedbackEntry> GetFeedbackState(Guid layoutId)
    {
        var simState = _simulationEngine.GetState(layoutId);
        if (simState is null)
            return Array.Empty<FeedbackEntry>();

        var entries = new List<FeedbackEntry>();
        // Address is the 1-based position in the enumeration of VirtualBlockStates, so the third
        // block enumerated gets Address 3; if that order changes, the same address refers to
        // another block.
        foreach (var (blockId, blockState) in simState.VirtualBlockStates)
        {
            entries.Add(new FeedbackEntry
            {
                Address = entries.Count + 1,
                SensorName = $"Block {blockId}",
                IsActive = blockState.IsOccupied,
                AssociatedBlockId = blockId
            });
        }

        return entries;
    }

    private List<MonitorDataEntry> PollFeedback(Guid layoutId, Guid monitorId, MonitorDefinition monitor)
    {
        var feedback = GetFeedbackState(layoutId);
        // Created on first poll and keyed by monitor id, so two feedback monitors track changes
        // independently.
        var prev = _previousValues.GetOrAdd(monitorId, _ => new());

        return feedback.Select(f =>
        {
            var key = $"sensor:{f.Address}";
            // A key seen for the first time has no stored value, so HasChanged is false and
            // PreviousValue is null; a sensor going from true to false gives HasChanged true and a
            // LastChangedUtc of now.
            var hasChanged = prev.TryGetValue(key, out var previous) && !Equals(previous, f.IsActive);
            // The current state is stored only after the comparison, so the next poll compares
            // against this one; ToList runs this side effect for every sensor.
            prev[key] = f.IsActive;

            return new MonitorDataEntry
            {
                Key = key, Label = f.SensorName, Value = f.IsActive, PreviousValue = previous,
                HasChanged = hasChanged, Category = "Feedback",
                LastChangedUtc = hasChanged ? DateTime.UtcNow : null
            };
        }).ToList();
    }

    #endregion

    #region Keyboard Monitor

    /// <summary>Get keyboard/command history for a layout.</summary>
    public IReadOnlyList<KeyboardCommandEntry> GetCommandLog(Guid layoutId, int maxEntries = 100)
        => GetLogEntries<KeyboardCommandEntry>(layoutId, MonitorType.Keyboard, maxEntries);

    /// <summary>Log a keyboard command.</summary>
    public void LogCommand(Guid layoutId, KeyboardCommandEntry entry)
        => AddLogEntry(layoutId, MonitorType.Keyboard, entry);

    private List<MonitorDataEntry> PollKeyboard(Guid layoutId, Guid monitorId, MonitorDefinition monitor)
    {
        // MaxHistory limits the entries to the newest ones, returned oldest first.
        var log = GetCommandLog(layoutId, monitor.MaxHistory);
        // Keys are positions in the returned slice, so as the log grows the same command moves to
        // another "cmd:i" key.
        return log.Select((c, i) => new MonitorDataEntry
        {
            Key = $"cmd:{i}", Label = c.Description,
            Value = $"{c.CommandType} @{c.Address} = {c.Value}",
            Category = "Keyboard", LastChangedUtc = c.TimestampUtc
        }).ToList();
    }

    #endregion

    #region Operations Monitor

    /// <summary>Get operation execution log.</summary>
    public IReadOnlyList<OperationLogEntry> GetOperationLog(Guid layoutId, int maxEntries = 100)
        => GetLogEntries<OperationLogEntry>(layoutId, MonitorType.Operation, maxEntries);

    /// <summary>Log an operation execution.</summary>
    public void LogOperation(Guid layoutId, OperationLogEntry entry)
        => AddLogEntry(layoutId, MonitorType.Operation, entry);

    private List<MonitorDataEntry> PollOperations(Guid layoutId, Guid monitorId, MonitorDefinition monitor)
    {
        var log = GetOperationLog(layoutId, monitor.MaxHistory);
        return log.Select((o, i) => new MonitorDataEntry
        {
            Key = $"op:{i}", Label = o.OperationName,
            Value = o.Success ? $"OK ({o.Duration.TotalMilliseconds:F0}ms)" : $"FAIL: {o.ResultMessage}",
            Category = "Operation", LastChangedUtc = o.TimestampUtc
        }).ToList();
    }

    #endregion

    #region Conditions Monitor

    /// <summary>Test a condition and log its evaluation result.</summary>
    public ConditionTestResult TestCondition(Guid layoutId, ConditionExpression condition)
    {
        // The stopwatch covers only the engine call, not the logging that follows.
        var sw = Stopwatch.StartNew();
        var result = _conditionsEngine.EvaluateCondition(layoutId, condition);
        sw.Stop();

        var entry = new ConditionLogEntry
        {
            ConditionType = condition.Type,
            Description = $"{condition.Type}: {result}",
            Result = result,
            EvaluationTime = sw.Elapsed
        };
        // Logging here is what makes the test visible to condition monitors through
        // PollConditions.
        LogCondition(layoutId, entry);

        return new ConditionTestResult
        {
            Result = result,
            EvaluationTime = sw.Elapsed,
            Description = $"Condition {condition.Type} evaluated to {result} in {sw.ElapsedMilliseconds}ms"
        };
    }

    /// <summary>Get condition evaluation history.</summary>
    public IReadOnlyList<ConditionLogEntry> GetConditionLog(Guid layoutId, int maxEntries = 100)
        => GetLogEntries<ConditionLogEntry>(layoutId, MonitorType.Condition, maxEntries);

    /// <summary>Log a condition evaluation.</summary>
    public void LogCondition(Guid layoutId, ConditionLogEntry entry)
        => AddLogEntry(layoutId, MonitorType.Condition, entry);

    private List<MonitorDataEntry> PollConditions(Guid layoutId, Guid monitorId, MonitorDefinition monitor)
    {
        var log = GetConditionLog(layoutId, monitor.MaxHistory);
        return log.Select((c, i) => new MonitorDataEntry
        {
            Key = $"cond:{i}", Label = c.Description,
            Value = c.Result, Category = "Condition", LastChangedUtc = c.TimestampUtc
        }).ToList();
    }

    #endregion

    #region Variables Monitor

    private List<MonitorDataEntry> PollVariables(Guid layoutId, Guid monitorId, MonitorDefinition monitor)
    {
        // A monitor with no filter passes "*" to FindVariables.
        var filter = monitor.Filter ?? "*";
        var variables = _variablesService.FindVariables(layoutId, filter, null);
        var prev = _previousValues.GetOrAdd(monitorId, _ => new());

        return variables.Select(kvp =>
        {
            var key = $"var:{kvp.Key}";
            // Values are compared by their ToString text, so an int 5 replaced by the string "5"
            // is not a change, and null followed by null is not one either.
            var hasChanged = prev.TryGetValue(key, out var previous) &&
                             !Equals(previous?.ToString(), kvp.Value?.ToString());
            // The raw value is stored, not its text, so PreviousValue keeps its original type.
            prev[key] = kvp.Value;

            return new MonitorDataEntry
            {
                Key = key, Label = kvp.Key, Value = kvp.Value, PreviousValue = previous,
                HasChanged = hasChanged, Category = "Variable",
                LastChangedUtc = hasChanged ? DateTime.UtcNow : null
            };
        }).ToList();
    }

    #endregion

    #region Log Helpers

    private void AddLogEntry(Guid layoutId, MonitorType type, object entry)
    {
        var logs = _logs.GetOrAdd(layoutId, _ => new());
        var list = logs.GetOrAdd(type, _ => new List<object>());
        // Each list holds at most 1000 entries: when the 1001st is added, the oldest entry is
        // dropped from the front.
        lock (list) { list.Add(entry); if (list.Count > 1000) list.RemoveAt(0); }
    }

    private IReadOnlyList<T> GetLogEntries<T>(Guid layoutId, MonitorType type, int maxEntries)
    {
        // A layout or type with nothing logged yet gives an empty list rather than null.
        if (!_logs.TryGetValue(layoutId, out var logs) || !logs.TryGetValue(type, out var list))
            return Array.Empty<T>();
        // OfType keeps only entries of the requested type, and TakeLast returns the newest
        // maxEntries in insertion order; a zero or negative limit gives an empty list. The copy is
        // made under the lock, so callers never enumerate the live list.
        lock (list) { return list.OfType<T>().TakeLast(maxEntries).ToList(); }
    }

    #endregion
}
