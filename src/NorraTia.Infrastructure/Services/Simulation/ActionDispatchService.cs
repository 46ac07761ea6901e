using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Hardware;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Runs panel-bound actions by handing each to the service that performs it: turnouts, signals,
/// speed, functions and direction become simulation engine commands, routes go to the route
/// definition service, variables and macros to the variables service. An action type no service
/// performs is counted as skipped.
/// </summary>
public class ActionDispatchService : IActionDispatchService
{
    private readonly ILogger<ActionDispatchService> _logger;
    private readonly ISimulationEngine _simulationEngine;
    private readonly IRouteDefinitionService? _routeDefinitionService;
    private readonly IVariablesAndMacrosService? _variablesService;
    private readonly IConditionsEngine? _conditionsEngine;

    /// <summary>
    /// The dictionary guards adding layouts. Each layout's list is locked on itself for every read
    /// and write.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<PendingAction>> _pending = new();

    public ActionDispatchService(
        ILogger<ActionDispatchService> logger,
        ISimulationEngine simulationEngine,
        IRouteDefinitionService? routeDefinitionService = null,
        IVariablesAndMacrosService? variablesService = null,
        IConditionsEngine? conditionsEngine = null)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
        _routeDefinitionService = routeDefinitionService;
        _variablesService = variablesService;
        _conditionsEngine = conditionsEngine;
    }

    /// <summary>
    /// Actions run in list order. One whose condition is false is skipped; one with a DelayMs is
    /// queued for that long and counted as deferred. Any error fails the whole result.
    /// </summary>
    public ActionDispatchResult ExecuteActions(Guid layoutId, IReadOnlyList<PanelBoundAction> actions, ActionContext? context = null)
    {
        int executed = 0, skipped = 0, deferred = 0;
        var descriptions = new List<string>();
        var errors = new List<string>();

        foreach (var action in actions)
        {
            // A delayed action's condition is not checked now but when it is released.
            if (action.DelayMs > 0)
            {
                // Each action is queued alone with its own delay, counted from this call. Two
                // actions of 500 ms both run after 500 ms, not at 500 and 1000.
                QueueActions(layoutId, [action], TimeSpan.FromMilliseconds(action.DelayMs), context);
                deferred++;
                continue;
            }

            // An error does not stop the loop, and later actions still run.
            switch (Run(layoutId, action, context, out var outcome))
            {
                case true: executed++; descriptions.Add(outcome!); break;
                case false: errors.Add(outcome!); break;
                default: skipped++; break;
            }
        }

        // With any error, the result carries only the errors, not the counts or descriptions of
        // what ran.
        return errors.Count > 0
            ? new ActionDispatchResult { Success = false, Errors = errors }
            : ActionDispatchResult.Ok(executed, skipped, deferred, descriptions);
    }

    public ActionDispatchResult ExecuteAction(Guid layoutId, PanelBoundAction action, ActionContext? context = null)
        => ExecuteActions(layoutId, [action], context);

    public void QueueActions(Guid layoutId, IReadOnlyList<PanelBoundAction> actions, TimeSpan delay, ActionContext? context = null)
    {
        var queue = _pending.GetOrAdd(layoutId, _ => new List<PendingAction>());
        lock (queue)
        {
            // The context is kept with each action for when it is released.
            queue.AddRange(actions.Select(a => new PendingAction(a, context, delay)));
        }
    }

    /// <summary>
    /// Due actions run in the order they were queued, their conditions checked at release.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        if (!_pending.TryGetValue(layoutId, out var queue)) return;

        List<PendingAction> due;
        lock (queue)
        {
            // Each tick takes elapsed off every entry. A 500 ms action with 200 ms ticks is
            // released on the third tick, at -100 ms.
            foreach (var pending in queue)
                pending.Remaining -= elapsed;
            due = queue.Where(p => p.Remaining <= TimeSpan.Zero).ToList();
            // Due entries are selected and removed under the same lock, so each is released once.
            queue.RemoveAll(p => p.Remaining <= TimeSpan.Zero);
        }

        // Due actions run after the lock is released. Skipped ones are dropped silently, and only
        // failures are logged.
        foreach (var pending in due)
        {
            if (Run(layoutId, pending.Action, pending.Context, out var outcome) == false)
                _logger.LogWarning("Delayed action failed on layout {LayoutId}: {Error}", layoutId, outcome);
        }
    }

    public void CancelPendingActions(Guid layoutId)
    {
        if (!_pending.TryGetValue(layoutId, out var queue)) return;
        lock (queue)
        {
            // The list stays in the dictionary, and only its entries go.
            queue.Clear();
        }
    }

    public int GetPendingActionCount(Guid layoutId)
    {
        if (!_pending.TryGetValue(layoutId, out var queue)) return 0;
        lock (queue)
        {
            return queue.Count;
        }
    }

    /// <summary>
    /// True with a description when the action ran, false with an error, null when it was skipped
    /// (its condition is false or no service performs its type).
    /// </summary>
    private bool? Run(Guid layoutId, PanelBoundAction action, ActionContext? context, out string? outcome)
    {
        outcome = null;
        // A condition is checked only when a conditions engine is present. Without one, every
        // action runs.
        if (action.Condition != null && _conditionsEngine != null && !_conditionsEngine.EvaluateCondition(layoutId, action.Condition))
            return null;

        var target = action.TargetId;
        try
        {
            switch (action.ActionType)
            {
                case PanelActionType.ThrowTurnout:
                case PanelActionType.CloseTurnout:
                case PanelActionType.ToggleTurnout:
                {
                    if (target == null) return Error(action, "no turnout given", out outcome);
                    // Toggle throws unless the turnout already counts as thrown (Diverging, Thrown
                    // or Reverse). A turnout with no known state is thrown.
                    var thrown = action.ActionType == PanelActionType.ThrowTurnout
                        || (action.ActionType == PanelActionType.ToggleTurnout
                            && _simulationEngine.GetState(layoutId)?.GetSimulationTurnoutState(target)
                                is not (SimulationTurnoutState.Diverging or SimulationTurnoutState.Thrown or SimulationTurnoutState.Reverse));
                    // Throwing always sends Diverging, never Thrown or Reverse.
                    var position = thrown ? SimulationTurnoutState.Diverging : SimulationTurnoutState.Normal;
                    Send(layoutId, new ThrowTurnoutCommand { TurnoutId = target, Position = position });
                    outcome = $"{action.ActionType} → {target} = {position}";
                    return true;
                }

                case PanelActionType.SetRoute:
                case PanelActionType.ClearRoute:
                {
                    // Without a route service the action is skipped, before its target is checked.
                    if (_routeDefinitionService == null) return null;
                    if (target == null) return Error(action, "no route given", out outcome);
                    var result = action.ActionType == PanelActionType.SetRoute
                        ? _routeDefinitionService.SetRoute(layoutId, target)
                        : _routeDefinitionService.ClearRoute(layoutId, target);
                    if (!result.Success) return Error(action, result.ErrorMessage ?? $"route {target} refused", out outcome);
                    outcome = $"{action.ActionType} → {target}";
                    return true;
                }

                case PanelActionType.SetSignalAspect:
                    // The aspect comes from Value's text, parsed by name or number and ignoring
                    // case.
                    if (target == null || !Enum.TryParse<SignalAspect>(action.Value?.ToString(), true, out var aspect))
                        return Error(action, "needs a signal and an aspect", out outcome);
                    Send(layoutId, new SetSignalAspectCommand { SignalId = target, Aspect = aspect });
                    outcome = $"{action.ActionType} → {target} = {aspect}";
                    return true;

                case PanelActionType.EmergencyStop:
                    // With a train from the target or the context, only that train stops.
                    // Otherwise the whole layout does.
                    if (TrainOf(target, context) is { } stopped)
                        Send(layoutId, new EmergencyStopCommand { TrainId = stopped });
                    else
                        _simulationEngine.EmergencyStop(layoutId);
                    outcome = $"{action.ActionType}{(target != null ? " → " + target : "")}";
                    return true;

                case PanelActionType.SetSpeed:
                case PanelActionType.ActivateFunction:
                case PanelActionType.DeactivateFunction:
                case PanelActionType.ReverseDirection:
                {
                    if (TrainOf(target, context) is not { } train) return Error(action, "no train given", out outcome);
                    // Value must be an invariant-culture whole number, except for reversing, which
                    // needs none.
                    var number = int.TryParse(action.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?)null;
                    if (number == null && action.ActionType != PanelActionType.ReverseDirection)
                        return Error(action, "needs a whole number value", out outcome);
                    Send(layoutId, action.ActionType switch
                    {
                        PanelActionType.SetSpeed => new SetSpeedCommand { TrainId = train, TargetSpeed = number!.Value },
                        PanelActionType.ReverseDirection => new ReverseDirectionCommand { TrainId = train },
                        _ => new SetFunctionCommand
                        {
                            TrainId = train, FunctionNumber = number!.Value, Activate = action.ActionType == PanelActionType.ActivateFunction
                        }
                    });
                    outcome = $"{action.ActionType} → {train}{(number != null ? $" = {number}" : "")}";
                    return true;
                }

                case PanelActionType.SetVariable:
                    if (_variablesService == null) return null;
                    if (target == null) return Error(action, "no variable given", out outcome);
                    // Value is passed as it is, null included.
                    _variablesService.SetVariable(layoutId, target, action.Value!);
                    outcome = $"{action.ActionType} → {target} = {action.Value}";
                    return true;

                case PanelActionType.ExecuteMacro:
                {
                    if (_variablesService == null) return null;
                    // A target that parses as a Guid is looked up only by id. Any other text is
                    // looked up by name.
                    var macro = Guid.TryParse(target, out var macroId)
                        ? _variablesService.GetMacro(layoutId, macroId)
                        : target != null ? _variablesService.GetMacroByName(layoutId, target) : null;
                    if (macro == null) return Error(action, $"macro {target} not found", out outcome);
                    // The macro runs its own waits, so it is started here and not waited for.
                    _ = _variablesService.ExecuteMacroAsync(layoutId, macro.Id);
                    outcome = $"{action.ActionType} → {macro.Name}";
                    return true;
                }

                // Action types that no service performs count as skipped.
                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Action {ActionType} failed on layout {LayoutId}", action.ActionType, layoutId);
            // Any exception becomes this action's error, with its message, and the other actions
            // still run.
            return Error(action, ex.Message, out outcome);
        }
    }

    /// <summary>
    /// Commands are processed at once, so the next action sees their effect.
    /// </summary>
    private void Send(Guid layoutId, SimulationCommand command)
    {
        _simulationEngine.EnqueueCommand(layoutId, command);
        _simulationEngine.ProcessPendingCommands(layoutId);
    }

    /// <summary>
    /// A target that is not a Guid gives the context's train, if there is one.
    /// </summary>
    private static Guid? TrainOf(string? target, ActionContext? context)
        => Guid.TryParse(target, out var id) ? id : context?.TrainId;

    private static bool Error(PanelBoundAction action, string message, out string outcome)
    {
        outcome = $"{action.ActionType}: {message}";
        return false;
    }

    private sealed class PendingAction(PanelBoundAction action, ActionContext? context, TimeSpan remaining)
    {
        public PanelBoundAction Action { get; } = action;
        public ActionContext? Context { get; } = context;
        /// <summary>
        /// Changed only under the queue's lock.
        /// </summary>
        public TimeSpan Remaining { get; set; } = remaining;
    }
}
