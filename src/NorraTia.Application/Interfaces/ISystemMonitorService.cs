namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for simulated track occupancy detection, monitor polling, feedback state,
/// keyboard command pass-through logging, operation logging, and condition testing.
/// </summary>
public interface ISystemMonitorService
{
    // Monitor Management

    /// <summary>Create a new monitor for a layout.</summary>
    Guid CreateMonitor(Guid layoutId, MonitorDefinition definition);

    /// <summary>Remove a monitor.</summary>
    void RemoveMonitor(Guid layoutId, Guid monitorId);

    /// <summary>Get a monitor definition.</summary>
    MonitorDefinition? GetMonitor(Guid layoutId, Guid monitorId);

    /// <summary>List all monitors for a layout.</summary>
    IReadOnlyList<MonitorDefinition> GetMonitors(Guid layoutId);

    /// <summary>List monitors filtered by type.</summary>
    IReadOnlyList<MonitorDefinition> GetMonitors(Guid layoutId, MonitorType type);

    // Monitor Polling

    /// <summary>Poll a monitor and return its current snapshot.</summary>
    MonitorSnapshot Poll(Guid layoutId, Guid monitorId);

    /// <summary>Subscribe to monitor updates. Returns subscription ID.</summary>
    Guid Subscribe(Guid layoutId, Guid monitorId, Action<MonitorSnapshot> onUpdate);

    /// <summary>Unsubscribe from monitor updates.</summary>
    void Unsubscribe(Guid subscriptionId);

    /// <summary>Process a simulation tick — poll all active monitors.</summary>
    void ProcessTick(Guid layoutId);

    // Feedback State

    /// <summary>Get the current feedback state chain for a layout.</summary>
    IReadOnlyList<FeedbackEntry> GetFeedbackState(Guid layoutId);

    // Keyboard Command Pass-Through

    /// <summary>Get the keyboard command log for a layout.</summary>
    IReadOnlyList<KeyboardCommandEntry> GetCommandLog(Guid layoutId, int maxEntries = 100);

    /// <summary>Log a keyboard command pass-through entry.</summary>
    void LogCommand(Guid layoutId, KeyboardCommandEntry entry);

    // Operation Logging

    /// <summary>Get the operation log for a layout.</summary>
    IReadOnlyList<OperationLogEntry> GetOperationLog(Guid layoutId, int maxEntries = 100);

    /// <summary>Log an operation event.</summary>
    void LogOperation(Guid layoutId, OperationLogEntry entry);

    // Condition Testing

    /// <summary>Evaluate a condition expression and return detailed result.</summary>
    ConditionTestResult TestCondition(Guid layoutId, ConditionExpression condition);

    /// <summary>Get the condition log for a layout.</summary>
    IReadOnlyList<ConditionLogEntry> GetConditionLog(Guid layoutId, int maxEntries = 100);

    /// <summary>Log a condition test result.</summary>
    void LogCondition(Guid layoutId, ConditionLogEntry entry);
}
