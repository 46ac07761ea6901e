/*
 * Keeps per-layout variables in three tiers and runs, records and stores macros against a
 * simulation. The three tiers are global, private per scope, and a context snapshot rebuilt from
 * the simulation state. Variable lookups and `${name}` expansion layer private over global over
 * context. A macro run writes its parameters into a fresh private scope, walks its action tree,
 * and clears that scope afterwards. Train and turnout actions become simulation commands, and
 * conditions are checked through the conditions engine. A recording must be started before actions
 * are recorded; stopping it turns the captured actions into a new registered macro.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Service for variables, parameters, and macro recording/playback.
/// </summary>
public partial class VariablesAndMacrosService : IVariablesAndMacrosService
{
    /// <summary>
    /// Used only for macro registration, recording and failure messages.
    /// </summary>
    private readonly ILogger<VariablesAndMacrosService> _logger;
    /// <summary>
    /// Supplies the state snapshot for context variables and receives every train and turnout
    /// command a macro issues.
    /// </summary>
    private readonly ISimulationEngine _simulationEngine;
    /// <summary>
    /// Judges each action's optional Condition and the Conditional and WaitForCondition actions.
    /// </summary>
    private readonly IConditionsEngine _conditionsEngine;

    // Variable storage
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, object?>> _globalVars = new();
    /// <summary>
    /// Layout id, then scope id, then variable name; macro runs use one scope each, so their
    /// parameters never collide.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, ConcurrentDictionary<string, object?>>> _privateVars = new();
    /// <summary>
    /// Overwritten as a whole by RefreshContextVariables; nothing else here writes to it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, object?>> _contextVars = new();

    // Macro storage & recording
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, MacroDefinition>> _macros = new();
    /// <summary>
    /// Layout id, then recording id; several recordings can run on one layout at once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, MacroRecordingSession>> _recordings = new();

    // Sub-macro runs nested since the last delay in this flow; every delay resets the count.
    private static readonly AsyncLocal<int> NestedMacroRuns = new();
    /// <summary>
    /// The guard allows nesting levels 0 through 99; the call that would start the 101st nested run
    /// throws instead.
    /// </summary>
    private const int MaxNestedMacroRuns = 100;

    /// <summary>
    /// All three dependencies are stored as given.
    /// </summary>
    public VariablesAndMacrosService(
        ILogger<VariablesAndMacrosService> logger,
        ISimulationEngine simulationEngine,
        IConditionsEngine conditionsEngine)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
        _conditionsEngine = conditionsEngine;
    }

    // ==================== VARIABLES ==================== */

    /// <inheritdoc />
    public void SetVariable(Guid layoutId, string name, object? value)
    {
        // The per-layout map is created on first write with case-insensitive keys, so "Speed" and
        // "speed" are the same variable.
        var layoutVars = _globalVars.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, object?>(StringComparer.OrdinalIgnoreCase));
        layoutVars[name] = value;
    }

    /// <inheritdoc />
    public object? GetVariable(Guid layoutId, string name)
    {
        // Missing layout, missing name and a stored null all return null, so callers cannot tell
        // them apart.
        if (_globalVars.TryGetValue(layoutId, out var layoutVars) && layoutVars.TryGetValue(name, out var value))
            return value;
        return null;
    }

    /// <inheritdoc />
    public bool HasVariable(Guid layoutId, string name)
    {
        // Unlike GetVariable, this is true for a name whose stored value is null.
        return _globalVars.TryGetValue(layoutId, out var layoutVars) && layoutVars.ContainsKey(name);
    }

    /// <inheritdoc />
    public void DeleteVariable(Guid layoutId, string name)
    {
        // Deleting from an unknown layout or an absent name does nothing.
        if (_globalVars.TryGetValue(layoutId, out var layoutVars))
            layoutVars.TryRemove(name, out _);
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object?> GetAllVariables(Guid layoutId)
    {
        // Returns a copy, so later writes to the live store do not show up in the caller's
        // dictionary.
        if (_globalVars.TryGetValue(layoutId, out var layoutVars))
            return new Dictionary<string, object?>(layoutVars, StringComparer.OrdinalIgnoreCase);
        return new Dictionary<string, object?>();
    }

    /// <inheritdoc />
    public void ClearAllVariables(Guid layoutId)
    {
        // The empty per-layout map stays in place and is reused by the next SetVariable.
        if (_globalVars.TryGetValue(layoutId, out var layoutVars))
            layoutVars.Clear();
    }

    // ==================== PRIVATE VARIABLES ==================== */

    /// <inheritdoc />
    public void SetPrivateVariable(Guid layoutId, string scopeId, string name, object? value)
    {
        // Both levels compare keys case-insensitively, so scope ids and names are matched ignoring
        // case.
        var layoutScopes = _privateVars.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, ConcurrentDictionary<string, object?>>(StringComparer.OrdinalIgnoreCase));
        var scopeVars = layoutScopes.GetOrAdd(scopeId, _ => new ConcurrentDictionary<string, object?>(StringComparer.OrdinalIgnoreCase));
        scopeVars[name] = value;
    }

    /// <inheritdoc />
    public object? GetPrivateVariable(Guid layoutId, string scopeId, string name)
    {
        // All three lookups must succeed; any missing level yields null.
        if (_privateVars.TryGetValue(layoutId, out var layoutScopes) &&
            layoutScopes.TryGetValue(scopeId, out var scopeVars) &&
            scopeVars.TryGetValue(name, out var value))
            return value;
        return null;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object?> GetPrivateVariables(Guid layoutId, string scopeId)
    {
        // The returned dictionary is a snapshot copy, empty when the layout or scope is unknown.
        if (_privateVars.TryGetValue(layoutId, out var layoutScopes) &&
            layoutScopes.TryGetValue(scopeId, out var scopeVars))
            return new Dictionary<string, object?>(scopeVars, StringComparer.OrdinalIgnoreCase);
        return new Dictionary<string, object?>();
    }

    /// <inheritdoc />
    public void ClearPrivateVariables(Guid layoutId, string scopeId)
    {
        // Removes the whole scope at once; ExecuteMacroAsync relies on this to discard a run's
        // parameters.
        if (_privateVars.TryGetValue(layoutId, out var layoutScopes))
            layoutScopes.TryRemove(scopeId, out _);
    }

    // ==================== VARIABLE RESOLUTION ==================== */

    /// <inheritdoc />
    public object? ResolveVariable(Guid layoutId, string name, string? scopeId = null)
    {
        // Priority: private → global → context
        if (scopeId != null)
        {
            // A private variable holding null does not hide a global one; lookup falls through as
            // if it were absent.
            var privateVal = GetPrivateVariable(layoutId, scopeId, name);
            if (privateVal != null) return privateVal;
        }

        // A non-null global wins over any context value of the same name.
        var globalVal = GetVariable(layoutId, name);
        if (globalVal != null) return globalVal;

        // Context values are whatever the last RefreshContextVariables stored; they are not
        // refreshed here.
        if (_contextVars.TryGetValue(layoutId, out var ctxVars) && ctxVars.TryGetValue(name, out var ctxVal))
            return ctxVal;

        // Null means not found at any tier, or found only with a null value.
        return null;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object?> FindVariables(Guid layoutId, string pattern, string? scopeId = null)
    {
        // A fresh regex is built for every call from the wildcard pattern.
        var regex = WildcardToRegex(pattern);
        var results = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // Collect from all sources
        if (_contextVars.TryGetValue(layoutId, out var ctxVars))
            foreach (var (k, v) in ctxVars)
                if (regex.IsMatch(k)) results.TryAdd(k, v);

        // Sources are read lowest priority first, and later ones overwrite. If "speed" is both
        // global and private, the private value is returned. Unlike ResolveVariable, a private
        // null still overrides here.
        if (_globalVars.TryGetValue(layoutId, out var globalVars))
            foreach (var (k, v) in globalVars)
                if (regex.IsMatch(k)) results[k] = v;

        // Private variables are searched only when a scope id is given.
        if (scopeId != null && _privateVars.TryGetValue(layoutId, out var layoutScopes) &&
            layoutScopes.TryGetValue(scopeId, out var scopeVars))
            foreach (var (k, v) in scopeVars)
                if (regex.IsMatch(k)) results[k] = v;

        // Keys come back with the casing of the tier that supplied the final value.
        return results;
    }

    /// <inheritdoc />
    public string ExpandVariables(Guid layoutId, string template, string? scopeId = null)
    {
        // Null or empty templates come back unchanged.
        if (string.IsNullOrEmpty(template)) return template;

        // Each `${name}` is replaced through ResolveVariable; unknown or null values become empty
        // text. For example, "Lap ${laps}" with laps = 3 gives "Lap 3".
        return VariableRefRegex().Replace(template, match =>
        {
            // The group holds everything between the braces, so `${$loopIndex}` looks up
            // "$loopIndex".
            var varName = match.Groups[1].Value;
            var value = ResolveVariable(layoutId, varName, scopeId);
            return value?.ToString() ?? "";
        });
    }

    /// <inheritdoc />
    public double IncrementVariable(Guid layoutId, string name, double amount = 1.0)
    {
        // Always works on the global tier, even when called from inside a macro scope.
        var layoutVars = _globalVars.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, object?>(StringComparer.OrdinalIgnoreCase));
        // A missing variable starts at 0.0 and is added before the sum is written.
        var current = layoutVars.GetOrAdd(name, _ => 0.0);
        // The current value is parsed from its text using the invariant culture. A stored "5" plus
        // 1 gives 6.0; a non-numeric value counts as 0.
        var currentVal = current != null && double.TryParse(current.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        var newVal = currentVal + amount;
        // The result is stored as a double, replacing whatever type the variable held before.
        layoutVars[name] = newVal;
        return newVal;
    }

    /// <inheritdoc />
    public void RefreshContextVariables(Guid layoutId)
    {
        // Without simulation state the previous context snapshot is left untouched.
        var simState = _simulationEngine.GetState(layoutId);
        if (simState is null) return;

        // The map is cleared before rebuilding, so variables for trains or blocks that have
        // disappeared do not linger.
        var ctx = _contextVars.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, object?>(StringComparer.OrdinalIgnoreCase));
        ctx.Clear();

        // Layout context
        ctx["ctx.time.utc"] = DateTime.UtcNow;
        // Hour and minute are stored as integers, alongside the full UTC time above.
        ctx["ctx.time.hour"] = DateTime.UtcNow.Hour;
        ctx["ctx.time.minute"] = DateTime.UtcNow.Minute;
        ctx["ctx.layout.id"] = layoutId;
        ctx["ctx.layout.mode"] = simState.Mode.ToString();
        // The layout mode is stored as its enum name text.
        ctx["ctx.layout.trainCount"] = simState.VirtualTrains.Count;

        // Train context variables
        foreach (var train in simState.VirtualTrains)
        {
            // Per-train keys embed the train id, for example "ctx.train.{id}.speed", and can be
            // listed with FindVariables("ctx.train.*").
            var prefix = $"ctx.train.{train.Id}";
            ctx[$"{prefix}.name"] = train.Name;
            ctx[$"{prefix}.speed"] = train.CurrentSpeed;
            ctx[$"{prefix}.targetSpeed"] = train.TargetSpeed;
            ctx[$"{prefix}.block"] = train.CurrentBlockId;
            // Direction is stored as enum name text, not the enum value.
            ctx[$"{prefix}.direction"] = train.Direction.ToString();
            ctx[$"{prefix}.maxSpeed"] = train.MaxSpeedMph;
        }

        // Block context variables
        foreach (var (blockId, blockState) in simState.VirtualBlockStates)
        {
            // One key per block in the simulation state, holding only its occupancy flag.
            ctx[$"ctx.block.{blockId}.occupied"] = blockState.IsOccupied;
        }
    }

    // ==================== MACROS ==================== */

    /// <inheritdoc />
    public void RegisterMacro(Guid layoutId, MacroDefinition macro)
    {
        // A macro with an Id that is already registered replaces the earlier definition.
        var layoutMacros = _macros.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, MacroDefinition>());
        layoutMacros[macro.Id] = macro;
        _logger.LogInformation("Registered macro '{Name}' ({Id}) on layout {LayoutId}", macro.Name, macro.Id, layoutId);
    }

    /// <inheritdoc />
    public void UnregisterMacro(Guid layoutId, Guid macroId)
    {
        // Unknown layout or macro id is ignored.
        if (_macros.TryGetValue(layoutId, out var layoutMacros))
            layoutMacros.TryRemove(macroId, out _);
    }

    /// <inheritdoc />
    public MacroDefinition? GetMacro(Guid layoutId, Guid macroId)
    {
        // Returns the stored instance itself, not a copy.
        if (_macros.TryGetValue(layoutId, out var layoutMacros) && layoutMacros.TryGetValue(macroId, out var macro))
            return macro;
        return null;
    }

    /// <inheritdoc />
    public MacroDefinition? GetMacroByName(Guid layoutId, string name)
    {
        // A layout with no macros returns null rather than throwing.
        if (!_macros.TryGetValue(layoutId, out var layoutMacros)) return null;
        // Names are not unique; when several match ignoring case, whichever the dictionary
        // enumerates first is returned.
        return layoutMacros.Values.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public IReadOnlyList<MacroDefinition> GetAllMacros(Guid layoutId)
    {
        // The list is a snapshot of the definitions held at the time of the call.
        return _macros.TryGetValue(layoutId, out var layoutMacros)
            ? layoutMacros.Values.ToList()
            : Array.Empty<MacroDefinition>();
    }

    /// <inheritdoc />
    public async Task<MacroExecutionResult> ExecuteMacroAsync(Guid layoutId, Guid macroId, Dictionary<string, object?>? parameters = null)
    {
        // A missing macro is reported as a failed result rather than an exception.
        var macro = GetMacro(layoutId, macroId);
        if (macro is null) return MacroExecutionResult.Fail($"Macro {macroId} not found");

        var sw = Stopwatch.StartNew();
        // The scope id includes a new Guid, so two concurrent runs of the same macro get separate
        // private variables.
        var scopeId = $"macro-{macroId}-{Guid.NewGuid():N}";

        // Set up parameters as private variables
        if ((macro.Parameters).Count > 0)
        {
            // Each declared parameter takes the caller's value when supplied, otherwise its
            // default.
            foreach (var (key, defaultVal) in macro.Parameters)
            {
                var value = parameters != null && parameters.TryGetValue(key, out var pVal) ? pVal : defaultVal;
                // Private variables are reachable from this run's actions through ExpandVariables
                // and hold the loop index.
                SetPrivateVariable(layoutId, scopeId, key, value);
            }
        }

        // Set additional parameters
        if (parameters != null)
            foreach (var (key, value) in parameters)
                SetPrivateVariable(layoutId, scopeId, key, value);

        // Declared outside the try so the failure log can report it; it is still 0 whenever the
        // action walk throws.
        int actionsExecuted = 0;
        try
        {
            // Exceptions from actions, including the nesting guard and bad Wait values, end the
            // run here.
            actionsExecuted = await ExecuteActionsAsync(layoutId, macro.Actions, scopeId);

            macro.LastExecutedAtUtc = DateTime.UtcNow;
            // The timestamp and count change only on success.
            macro.ExecutionCount++;

            sw.Stop();
            return MacroExecutionResult.Ok(actionsExecuted, sw.Elapsed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Macro '{Name}' failed after {Actions} actions", macro.Name, actionsExecuted);
            // The exception becomes the failure message, and the caller gets a result instead of a
            // throw.
            return MacroExecutionResult.Fail(ex.Message);
        }
        finally
        {
            // Runs on both success and failure, so a run's scope never outlives it.
            ClearPrivateVariables(layoutId, scopeId);
        }
    }

    /// <summary>
    /// Execute a list of macro actions sequentially.
    /// </summary>
    private async Task<int> ExecuteActionsAsync(Guid layoutId, List<MacroAction> actions, string scopeId)
    {
        // Counts every action that passes its Condition, including Loop, Group and Conditional
        // containers, plus all the children they ran. A Loop of 3 passes over 2 children returns
        // 7.
        int count = 0;

        foreach (var action in actions)
        {
            // Evaluate condition if present
            if (action.Condition != null && !_conditionsEngine.EvaluateCondition(layoutId, action.Condition))
                continue;

            // Apply delay
            if (action.DelayMs > 0)
            {
                // The pause runs before the action itself; recorded macros use it to replay the
                // original spacing.
                await Task.Delay(action.DelayMs);
                // Any real delay resets the nesting counter for this flow, so a long chain is only
                // stopped when it runs with no pauses.
                NestedMacroRuns.Value = 0;
            }

            switch (action.Type)
            {
                case MacroActionType.SetVariable:
                    if (action.TargetId != null)
                        SetVariable(layoutId, action.TargetId, action.Value);
                    break;

                case MacroActionType.IncrementVariable:
                    if (action.TargetId != null)
                    {
                        // A missing or unparseable amount means 1, so "2.5" adds 2.5 and "abc"
                        // adds 1.
                        var amount = action.Value != null && double.TryParse(action.Value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 1.0;
                        IncrementVariable(layoutId, action.TargetId, amount);
                    }
                    break;

                case MacroActionType.DecrementVariable:
                    if (action.TargetId != null)
                    {
                        var amount = action.Value != null && double.TryParse(action.Value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 1.0;
                        // Decrement reuses IncrementVariable with the amount negated; a value of
                        // "2" subtracts 2.
                        IncrementVariable(layoutId, action.TargetId, -amount);
                    }
                    break;

                case MacroActionType.SetSpeed:
                    // TargetId must parse as a Guid, or the action silently does nothing but is
                    // still counted.
                    if (action.TargetId != null && Guid.TryParse(action.TargetId, out var trainId))
                    {
                        // Speed is parsed as a whole number with the current culture; "40" gives
                        // 40, while "40.5" or a missing value gives 0.
                        var speed = action.Value != null && int.TryParse(action.Value.ToString(), out var spd) ? spd : 0;
                        _simulationEngine.EnqueueCommand(layoutId, new SetSpeedCommand { TrainId = trainId, TargetSpeed = speed });
                        // Each command is processed right after it is queued, so it takes effect
                        // before the next action.
                        _simulationEngine.ProcessPendingCommands(layoutId);
                    }
                    break;

                case MacroActionType.SetDirection:
                    if (action.TargetId != null && Guid.TryParse(action.TargetId, out var dirTrainId))
                    {
                        // Only the exact, case-sensitive text "Reverse" reverses the train;
                        // anything else, including null, means Forward.
                        var direction = action.Value?.ToString() == "Reverse" ? TrainDirection.Reverse : TrainDirection.Forward;
                        _simulationEngine.EnqueueCommand(layoutId, new SetDirectionCommand { TrainId = dirTrainId, Direction = direction });
                        _simulationEngine.ProcessPendingCommands(layoutId);
                    }
                    break;

                case MacroActionType.EmergencyStop:
                    if (action.TargetId != null && Guid.TryParse(action.TargetId, out var eStopId))
                    {
                        _simulationEngine.EnqueueCommand(layoutId, new EmergencyStopCommand { TrainId = eStopId });
                        _simulationEngine.ProcessPendingCommands(layoutId);
                    }
                    break;

                case MacroActionType.ThrowTurnout:
                    if (action.TargetId != null)
                    {
                        // Only "Diverging" throws the turnout to diverging; any other value sets
                        // it to Normal.
                        var position = action.Value?.ToString() == "Diverging"
                            ? SimulationTurnoutState.Diverging
                            : SimulationTurnoutState.Normal;
                        // The turnout id is passed as text, unlike train ids, which must be Guids.
                        _simulationEngine.EnqueueCommand(layoutId, new ThrowTurnoutCommand { TurnoutId = action.TargetId, Position = position });
                        _simulationEngine.ProcessPendingCommands(layoutId);
                    }
                    break;

                case MacroActionType.Wait:
                    // Default wait is 1000 ms; a value Convert.ToInt32 cannot handle throws and
                    // fails the whole macro.
                    await Task.Delay(Convert.ToInt32(action.Value ?? 1000));
                    NestedMacroRuns.Value = 0;
                    break;

                case MacroActionType.WaitForCondition:
                    if (action.Condition != null)
                    {
                        // Default timeout is 30000 ms; the condition is polled about every 100 ms.
                        var timeout = TimeSpan.FromMilliseconds(Convert.ToInt32(action.Value ?? 30000));
                        var deadline = DateTime.UtcNow + timeout;
                        // Reaching the deadline is not an error; the macro continues with the next
                        // action.
                        while (DateTime.UtcNow < deadline)
                        {
                            if (_conditionsEngine.EvaluateCondition(layoutId, action.Condition))
                                break;
                            await Task.Delay(100);
                            NestedMacroRuns.Value = 0;
                        }
                    }
                    break;

                case MacroActionType.Loop:
                {
                    // LoopCount takes precedence over Value; a count of zero or less runs the
                    // children no times.
                    var loopCount = action.LoopCount ?? Convert.ToInt32(action.Value ?? 1);
                    for (int i = 0; i < loopCount; i++)
                    {
                        // The zero-based index is written into the shared scope, so a nested loop
                        // overwrites it and it keeps its last value after the loop.
                        SetPrivateVariable(layoutId, scopeId, "$loopIndex", i);
                        // Children run in the same scope, so they see this macro's parameters and
                        // the loop index.
                        count += await ExecuteActionsAsync(layoutId, action.Children, scopeId);
                    }
                    break;
                }

                case MacroActionType.Conditional:
                    // Children run only when the condition holds; without a condition nothing
                    // runs.
                    if (action.Condition != null && _conditionsEngine.EvaluateCondition(layoutId, action.Condition))
                        count += await ExecuteActionsAsync(layoutId, action.Children, scopeId);
                    break;

                case MacroActionType.Group:
                    // A Group runs its children unconditionally, in order, in the same scope.
                    count += await ExecuteActionsAsync(layoutId, action.Children, scopeId);
                    break;

                case MacroActionType.ExecuteMacro:
                    if (action.TargetId != null && Guid.TryParse(action.TargetId, out var subMacroId))
                    {
                        // The sub-macro gets a fresh scope and no parameters from this run. A
                        // failure there is returned, not thrown, so this macro continues. Runs
                        // nested deeper than MaxNestedMacroRuns without a delay fail this macro.
                        var nested = NestedMacroRuns.Value;
                        // A macro that calls itself with no delay reaches this at its 101st nested
                        // run; that innermost run fails with the exception, and its caller
                        // continues.
                        if (nested >= MaxNestedMacroRuns)
                            throw new InvalidOperationException($"Macros nested more than {MaxNestedMacroRuns} deep without a delay");
                        // Being AsyncLocal, the raised count flows into the sub-macro; resets made
                        // inside it do not flow back, so the caller restores its own value next.
                        NestedMacroRuns.Value = nested + 1;
                        var result = await ExecuteMacroAsync(layoutId, subMacroId);
                        NestedMacroRuns.Value = nested;
                        // The sub-macro's actions add to this run's total, even when its result is
                        // a failure.
                        count += result.ActionsExecuted;
                    }
                    break;

                case MacroActionType.LogMessage:
                    // The message is expanded with this run's scope, so parameters and
                    // "${$loopIndex}" are visible.
                    var logMessage = action.Value?.ToString() ?? "";
                    var expandedMessage = ExpandVariables(layoutId, logMessage, scopeId);
                    _logger.LogInformation("[Macro] {Message}", expandedMessage);
                    break;
            }

            // Reached for every action that passed its Condition, whatever happened in the switch,
            // including unhandled types.
            count++;
        }

        // This total is what ExecuteMacroAsync reports as ActionsExecuted.
        return count;
    }

    /// <inheritdoc />
    public Guid StartRecording(Guid layoutId, string macroName)
    {
        // Each call opens a new session; earlier sessions on the layout keep running.
        var layoutRecordings = _recordings.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, MacroRecordingSession>());
        var recordingId = Guid.NewGuid();
        // The start time is what the first recorded action's delay would be measured from.
        layoutRecordings[recordingId] = new MacroRecordingSession
        {
            RecordingId = recordingId,
            MacroName = macroName,
            StartedAtUtc = DateTime.UtcNow
        };
        // The returned id is needed for RecordAction, StopRecording and CancelRecording.
        _logger.LogInformation("Started macro recording '{Name}' ({RecordingId}) on layout {LayoutId}", macroName, recordingId, layoutId);
        return recordingId;
    }

    /// <inheritdoc />
    public void RecordAction(Guid layoutId, Guid recordingId, MacroAction action)
    {
        // Actions for an unknown layout or a finished recording are dropped without error.
        if (!_recordings.TryGetValue(layoutId, out var layoutRecordings) ||
            !layoutRecordings.TryGetValue(recordingId, out var session)) return;

        // Only these fields are copied; Condition, Children, LoopCount and the incoming DelayMs
        // are not carried into the recording.
        var recordedAction = new MacroAction
        {
            Id = action.Id,
            Type = action.Type,
            TargetId = action.TargetId,
            Value = action.Value,
            Value2 = action.Value2,
            Label = action.Label,
            RecordedAtUtc = DateTime.UtcNow
        };

        // The delay is the time since the previous recorded action, truncated to whole
        // milliseconds. A second action recorded 1.5 s after the first gets 1500. The first action
        // always gets 0.
        recordedAction.DelayMs = session.Actions.Count > 0
            ? (int)(DateTime.UtcNow - (session.Actions[^1].RecordedAtUtc ?? session.StartedAtUtc)).TotalMilliseconds
            : 0;

        // Actions are stored in arrival order, which becomes playback order.
        session.Actions.Add(recordedAction);
    }

    /// <inheritdoc />
    public MacroDefinition StopRecording(Guid layoutId, Guid recordingId)
    {
        // TryRemove ends the session, so later RecordAction calls for this id are ignored.
        if (!_recordings.TryGetValue(layoutId, out var layoutRecordings) ||
            !layoutRecordings.TryRemove(recordingId, out var session))
            return new MacroDefinition { Name = "Empty" };

        // The session's action list is handed over as the macro's actions, not copied.
        var macro = new MacroDefinition
        {
            Name = session.MacroName,
            Description = $"Recorded {session.Actions.Count} actions",
            Actions = session.Actions
        };

        // Registration makes the recorded macro runnable through ExecuteMacroAsync straight away.
        RegisterMacro(layoutId, macro);
        _logger.LogInformation("Stopped recording, saved macro '{Name}' with {ActionCount} actions", macro.Name, macro.Actions.Count);
        return macro;
    }

    /// <inheritdoc />
    public void CancelRecording(Guid layoutId, Guid recordingId)
    {
        // Discards the session and its actions without creating a macro.
        if (_recordings.TryGetValue(layoutId, out var layoutRecordings))
            layoutRecordings.TryRemove(recordingId, out _);
    }

    /// <inheritdoc />
    public bool IsRecording(Guid layoutId)
    {
        // True while any session on the layout is open, not just a particular one.
        return _recordings.TryGetValue(layoutId, out var layoutRecordings) && !layoutRecordings.IsEmpty;
    }

    // ==================== HELPERS ==================== */

    private static Regex WildcardToRegex(string pattern)
    {
        // Everything is escaped first, then only * and ? become wildcards, so "ctx.train.*"
        // matches "ctx.train.abc.speed" and the dots stay literal.
        var regexPattern = Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".");
        // Anchored at both ends, so the whole name must match, ignoring case.
        return new Regex($"^{regexPattern}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <summary>
    /// Matches `${...}` with one or more characters other than a closing brace; `${}` is left as
    /// is.
    /// </summary>
    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex VariableRefRegex();

    /// <summary>Session tracking active macro recording.</summary>
    private class MacroRecordingSession
    {
        public Guid RecordingId { get; init; }
        public string MacroName { get; init; } = string.Empty;
        public DateTime StartedAtUtc { get; init; }
        /// <summary>
        /// Appended by RecordAction; the list is taken over by the macro in StopRecording.
        /// </summary>
        public List<MacroAction> Actions { get; } = new();
    }
}
