
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provides variable and macro services for user-programmable automation.
/// Variables store values (numbers, strings, booleans) that can be used in scripts,
/// conditions, and automation rules. Macros are reusable action sequences.
/// </summary>
public interface IVariablesAndMacrosService
{
    // ============ Variable Operations ============

    /// <summary>
    /// Sets a variable value.
    /// </summary>
    void SetVariable(Guid layoutId, string name, object value);

    /// <summary>
    /// Gets a variable value.
    /// </summary>
    object? GetVariable(Guid layoutId, string name);

    /// <summary>
    /// Checks if a variable exists.
    /// </summary>
    bool HasVariable(Guid layoutId, string name);

    /// <summary>
    /// Deletes a variable.
    /// </summary>
    void DeleteVariable(Guid layoutId, string name);

    /// <summary>
    /// Gets all variables for a layout.
    /// </summary>
    IReadOnlyDictionary<string, object> GetAllVariables(Guid layoutId);

    /// <summary>
    /// Clears all variables for a layout.
    /// </summary>
    void ClearAllVariables(Guid layoutId);

    // ============ Private Variable Operations ============

    /// <summary>
    /// Sets a private (local) variable.
    /// </summary>
    void SetPrivateVariable(Guid layoutId, string scopeId, string name, object value);

    /// <summary>
    /// Gets a private (local) variable.
    /// </summary>
    object? GetPrivateVariable(Guid layoutId, string scopeId, string name);

    /// <summary>
    /// Gets all private variables for a scope.
    /// </summary>
    IReadOnlyDictionary<string, object> GetPrivateVariables(Guid layoutId, string scopeId);

    /// <summary>
    /// Clears all private variables for a scope.
    /// </summary>
    void ClearPrivateVariables(Guid layoutId, string scopeId);

    // ============ Variable Expression Resolution ============

    /// <summary>
    /// Resolves a variable expression, checking private variables first then global.
    /// Supports flat dot-notation only. OpsScript identifiers support dots (e.g., engines.active.unit_0),
    /// and there is no "table.key" notation in the current variable system.
    /// </summary>
    object? ResolveVariable(Guid layoutId, string name, string? scopeId = null);

    /// <summary>
    /// Finds variables matching a pattern (supports regex).
    /// </summary>
    IReadOnlyDictionary<string, object> FindVariables(Guid layoutId, string pattern, string? scopeId = null);

    /// <summary>
    /// Expands variables in a string template ($name) with actual values.
    /// Also supports context variables via namespace prefix ($Trains.count, $Blocks.occupied).
    /// </summary>
    string ExpandVariables(Guid layoutId, string template, string? scopeId = null);

    /// <summary>
    /// Increments a numeric variable.
    /// </summary>
    double IncrementVariable(Guid layoutId, string name, double amount = 1);

    /// <summary>
    /// Updates context variables ($Trains, $Blocks, $Turnouts, $Signals, $Routes, $Switchlists, $Indicators, $MonitoredCounts namespaces)
    /// from the current simulation state. Call periodically (e.g., 1 Hz) to keep live values fresh.
    /// </summary>
    void RefreshContextVariables(Guid layoutId);

    // ============ Macro Operations ============

    /// <summary>Registers a macro.</summary>
    void RegisterMacro(Guid layoutId, MacroDefinition macro);

    /// <summary>Unregisters a macro.</summary>
    void UnregisterMacro(Guid layoutId, Guid macroId);

    /// <summary>Gets a macro by ID.</summary>
    MacroDefinition? GetMacro(Guid layoutId, Guid macroId);

    /// <summary>Gets a macro by name.</summary>
    MacroDefinition? GetMacroByName(Guid layoutId, string name);

    /// <summary>Gets all macros for a layout.</summary>
    IReadOnlyList<MacroDefinition> GetAllMacros(Guid layoutId);

    /// <summary>Executes a macro.</summary>
    Task<MacroExecutionResult> ExecuteMacroAsync(
        Guid layoutId,
        Guid macroId,
        Dictionary<string, object>? parameters = null);

    /// <summary>Starts recording actions for a new macro.</summary>
    Guid StartRecording(Guid layoutId, string macroName);

    /// <summary>Records an action during macro recording.</summary>
    void RecordAction(Guid layoutId, Guid recordingId, MacroAction action);

    /// <summary>Stops recording and returns the recorded macro.</summary>
    MacroDefinition StopRecording(Guid layoutId, Guid recordingId);

    /// <summary>Cancels the current recording.</summary>
    void CancelRecording(Guid layoutId, Guid recordingId);

    /// <summary>Checks if a layout is currently recording.</summary>
    bool IsRecording(Guid layoutId);
}
