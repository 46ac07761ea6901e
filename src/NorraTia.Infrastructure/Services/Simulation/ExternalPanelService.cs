/*
 * Keeps an in-memory registry of external hardware panels for each layout, with their input and
 * output bindings, and routes traffic between the hardware and the simulated panel controls.
 * Hardware events go into ProcessHardwareInput, which finds a matching input binding, drives the
 * bound control through the panel control service and notifies the layout's subscribers. In the
 * other direction, ProcessTick reads each output-bound control, turns its state into a value and
 * queues a command only when that value has changed. The caller fetches queued commands with
 * GetPendingOutputCommands and clears them with AcknowledgeOutputCommands. All per-panel state
 * sits in nested dictionaries keyed first by layout id and then by panel id.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

public class ExternalPanelService : IExternalPanelService
{
    private readonly ILogger<ExternalPanelService> _logger;

    private readonly IPanelControlService _panelControlService;

    /// <summary>
    /// Registered panels, keyed by layout id and then by each definition's own Id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ExternalPanelDefinition>> _panels = new();

    /// <summary>
    /// Input bindings for each layout and panel, kept in the order they were added.
    /// ProcessHardwareInput uses the first binding that matches an event, so this order decides
    /// which binding wins when several match.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, List<ExternalInputBinding>>> _inputBindings = new();

    /// <summary>
    /// Output bindings for each layout and panel; ProcessTick evaluates every one of them on each
    /// tick.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, List<ExternalOutputBinding>>> _outputBindings = new();

    /// <summary>
    /// Commands queued by ProcessTick for a panel to fetch. They build up until
    /// AcknowledgeOutputCommands clears the list, so a caller that polls without acknowledging gets
    /// the same commands again, plus any new ones.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, List<HardwareOutputCommand>>> _pendingOutputs = new();

    /// <summary>
    /// Event callbacks for each layout. Subscribe, the unsubscriber and NotifySubscribers each lock
    /// the list itself before touching it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<Action<ExternalPanelEvent>>> _subscribers = new();

    /// <summary>
    /// Last value produced for each output binding, keyed by layout, panel and then binding id.
    /// ProcessTick compares against it so that only changes are queued.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, Dictionary<Guid, object?>>> _lastOutputValues = new();

    public ExternalPanelService(ILogger<ExternalPanelService> logger, IPanelControlService panelControlService)
    {
        _logger = logger;
        _panelControlService = panelControlService;
    }

    /// <summary>
    /// The request carries no id, so the panel is stored under the Id the new definition has. It
    /// replaces any panel already held under that id in the layout. A new panel always starts with
    /// IsConnected false.
    /// </summary>
    public ExternalPanelDefinition RegisterPanel(Guid layoutId, ExternalPanelRegistration request)
    {
        var panel = new ExternalPanelDefinition
        {
            Name = request.Name,
            PanelType = request.PanelType,
            ConnectionString = request.ConnectionString,
            InputCount = request.InputCount,
            OutputCount = request.OutputCount,
            Description = request.Description,
            IsConnected = false
        };
        // GetOrAdd creates the layout's panel dictionary on the first registration, and the
        // indexer assignment overwrites rather than failing on a duplicate key.
        _panels.GetOrAdd(layoutId, (Guid _) => new ConcurrentDictionary<Guid, ExternalPanelDefinition>())[panel.Id] = panel;
        _logger.LogInformation("Registered external panel {Name} ({Type}) with {Inputs} inputs and {Outputs} outputs", panel.Name, panel.PanelType, panel.InputCount, panel.OutputCount);
        return panel;
    }

    /// <summary>
    /// Removes the panel together with its input bindings, output bindings and pending commands.
    /// Each removal is skipped when its layout or panel is absent, so unknown ids do nothing.
    /// </summary>
    public void UnregisterPanel(Guid layoutId, Guid panelId)
    {
        if (_panels.TryGetValue(layoutId, out ConcurrentDictionary<Guid, ExternalPanelDefinition>? panels))
        {
            panels.TryRemove(panelId, out _);
        }
        if (_inputBindings.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<ExternalInputBinding>>? inputBindings))
        {
            inputBindings.TryRemove(panelId, out _);
        }
        if (_outputBindings.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<ExternalOutputBinding>>? outputBindings))
        {
            outputBindings.TryRemove(panelId, out _);
        }
        if (_pendingOutputs.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<HardwareOutputCommand>>? pendingOutputs))
        {
            pendingOutputs.TryRemove(panelId, out _);
        }
    }

    public ExternalPanelDefinition? GetPanel(Guid layoutId, Guid panelId)
    {
        ExternalPanelDefinition? panel;
        // Returns null when either the layout or the panel is unknown.
        return (_panels.TryGetValue(layoutId, out ConcurrentDictionary<Guid, ExternalPanelDefinition>? panels) && panels.TryGetValue(panelId, out panel)) ? panel : null;
    }

    public IReadOnlyList<ExternalPanelDefinition> GetPanels(Guid layoutId)
    {
        // Returns a copy of the layout's panels taken at call time, or an empty array for an
        // unknown layout. The order comes from dictionary enumeration and is not defined.
        return (_panels.TryGetValue(layoutId, out ConcurrentDictionary<Guid, ExternalPanelDefinition>? panels) ? panels.Values.ToList() : Array.Empty<ExternalPanelDefinition>());
    }

    /// <summary>
    /// Creates the layout and panel lists on first use. It does not check that the panel is
    /// registered or that the binding id is new, so the same binding can be added twice.
    /// </summary>
    public void BindInput(Guid layoutId, Guid panelId, ExternalInputBinding binding)
    {
        ConcurrentDictionary<Guid, List<ExternalInputBinding>> layoutBindings = _inputBindings.GetOrAdd(layoutId, (Guid _) => new ConcurrentDictionary<Guid, List<ExternalInputBinding>>());
        List<ExternalInputBinding> panelBindings = layoutBindings.GetOrAdd(panelId, (Guid _) => new List<ExternalInputBinding>());
        panelBindings.Add(binding);
    }

    public void UnbindInput(Guid layoutId, Guid panelId, Guid bindingId)
    {
        List<ExternalInputBinding>? bindings;
        if (_inputBindings.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<ExternalInputBinding>>? layoutBindings) && layoutBindings.TryGetValue(panelId, out bindings))
        {
            // Removes every binding carrying this id, so a binding added twice goes away in one
            // call. An unknown layout, panel or id does nothing.
            bindings.RemoveAll((ExternalInputBinding b) => b.Id == bindingId);
        }
    }

    public IReadOnlyList<ExternalInputBinding> GetInputBindings(Guid layoutId, Guid panelId)
    {
        // Returns a copy, so the caller can enumerate it while bindings are added or removed.
        return (_inputBindings.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<ExternalInputBinding>>? layoutBindings) && layoutBindings.TryGetValue(panelId, out List<ExternalInputBinding>? bindings) ? bindings.ToList() : Array.Empty<ExternalInputBinding>());
    }

    /// <summary>
    /// Works the same way as BindInput, but for output bindings.
    /// </summary>
    public void BindOutput(Guid layoutId, Guid panelId, ExternalOutputBinding binding)
    {
        ConcurrentDictionary<Guid, List<ExternalOutputBinding>> layoutBindings = _outputBindings.GetOrAdd(layoutId, (Guid _) => new ConcurrentDictionary<Guid, List<ExternalOutputBinding>>());
        List<ExternalOutputBinding> panelBindings = layoutBindings.GetOrAdd(panelId, (Guid _) => new List<ExternalOutputBinding>());
        panelBindings.Add(binding);
    }

    public void UnbindOutput(Guid layoutId, Guid panelId, Guid bindingId)
    {
        List<ExternalOutputBinding>? bindings;
        if (_outputBindings.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<ExternalOutputBinding>>? layoutBindings) && layoutBindings.TryGetValue(panelId, out bindings))
        {
            // Removes every output binding with this id; unknown ids are ignored.
            bindings.RemoveAll((ExternalOutputBinding b) => b.Id == bindingId);
        }
    }

    public IReadOnlyList<ExternalOutputBinding> GetOutputBindings(Guid layoutId, Guid panelId)
    {
        return (_outputBindings.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<ExternalOutputBinding>>? layoutBindings) && layoutBindings.TryGetValue(panelId, out List<ExternalOutputBinding>? bindings) ? bindings.ToList() : Array.Empty<ExternalOutputBinding>());
    }

    /// <summary>
    /// A binding matches only when both its hardware address and its input type equal the event's.
    /// The outcome is NoBinding when nothing matches, Ok when the control service reports success,
    /// and Fail otherwise. Subscribers hear only about missing bindings and successful routes; a
    /// failed action raises no event.
    /// </summary>
    public ExternalInputResult ProcessHardwareInput(Guid layoutId, Guid panelId, HardwareInputEvent inputEvent)
    {
        // Works on the copy from GetInputBindings and takes the first match in binding order.
        ExternalInputBinding? binding = GetInputBindings(layoutId, panelId).FirstOrDefault((ExternalInputBinding b) => b.HardwareAddress == inputEvent.HardwareAddress && b.InputType == inputEvent.InputType);
        if (binding == null)
        {
            NotifySubscribers(layoutId, new ExternalPanelEvent
            {
                PanelId = panelId,
                PanelName = GetPanel(layoutId, panelId)?.Name ?? "",
                EventType = ExternalPanelEventType.InputFailed,
                HardwareAddress = inputEvent.HardwareAddress
            });
            return ExternalInputResult.NoBinding();
        }
        Guid controlId = binding.TargetControlId;
        // result stays null for any action this switch does not list, and when a Set action's
        // ActionValue has the wrong type. Both cases end in Fail with "Action failed".
        PanelActionResult? result = null;
        switch (binding.Action)
        {
            case ExternalInputAction.PressButton:
                result = _panelControlService.PressButton(layoutId, controlId);
                break;
            case ExternalInputAction.ReleaseButton:
                result = _panelControlService.ReleaseButton(layoutId, controlId);
                break;
            case ExternalInputAction.SetToggleOn:
                result = _panelControlService.SetToggle(layoutId, controlId, isOn: true);
                break;
            case ExternalInputAction.SetToggleOff:
                result = _panelControlService.SetToggle(layoutId, controlId, isOn: false);
                break;
            case ExternalInputAction.ToggleToggle:
                {
                    // The current state is read and the opposite written back in two separate
                    // calls to the control service.
                    PanelControlState state2 = _panelControlService.GetControlState(layoutId, controlId);
                    result = _panelControlService.SetToggle(layoutId, controlId, !state2.IsOn);
                    break;
                }
            case ExternalInputAction.IncrementRotary:
                {
                    // Example: a rotary at position 2 is set to 3.
                    int nextPosition = _panelControlService.GetControlState(layoutId, controlId).RotaryPosition + 1;
                    result = _panelControlService.SetRotaryPosition(layoutId, controlId, nextPosition);
                    break;
                }
            case ExternalInputAction.DecrementRotary:
                {
                    // The lower end is clamped at 0, so a rotary at position 0 stays at 0.
                    // IncrementRotary above applies no upper limit of its own.
                    int prevPosition = Math.Max(0, _panelControlService.GetControlState(layoutId, controlId).RotaryPosition - 1);
                    result = _panelControlService.SetRotaryPosition(layoutId, controlId, prevPosition);
                    break;
                }
            case ExternalInputAction.SetRotaryPosition:
                // The pattern matches only a boxed int. An ActionValue of 3L or "3" leaves result
                // null, and the input is reported as failed.
                if (binding.ActionValue is int position)
                {
                    result = _panelControlService.SetRotaryPosition(layoutId, controlId, position);
                }
                break;
            case ExternalInputAction.IncrementSlider:
                {
                    PanelControlState state3 = _panelControlService.GetControlState(layoutId, controlId);
                    // The step falls back to 1 unless ActionValue is a boxed decimal; even an int
                    // 5 falls back to 1. Example: a slider at 2.5 with no ActionValue is set to
                    // 3.5.
                    decimal increment = ((binding.ActionValue is decimal v) ? v : 1m);
                    result = _panelControlService.SetSliderValue(layoutId, controlId, state3.SliderValue + increment);
                    break;
                }
            case ExternalInputAction.DecrementSlider:
                {
                    PanelControlState state4 = _panelControlService.GetControlState(layoutId, controlId);
                    // Unlike DecrementRotary, no lower bound is applied here. Example: a slider at
                    // 0.5 with the default step passes -0.5 to SetSliderValue.
                    decimal decrement = ((binding.ActionValue is decimal num) ? num : 1m);
                    result = _panelControlService.SetSliderValue(layoutId, controlId, state4.SliderValue - decrement);
                    break;
                }
            case ExternalInputAction.SetSliderValue:
                // Matches only a boxed decimal; any other type leaves result null.
                if (binding.ActionValue is decimal sliderValue)
                {
                    result = _panelControlService.SetSliderValue(layoutId, controlId, sliderValue);
                }
                break;
            case ExternalInputAction.TurnKeySwitch:
                {
                    PanelControlState state5 = _panelControlService.GetControlState(layoutId, controlId);
                    // TurnKeySwitch sets the key to the opposite of its current IsOn state, so
                    // repeated inputs alternate it.
                    result = _panelControlService.TurnKeySwitch(layoutId, controlId, !state5.IsOn);
                    break;
                }
            case ExternalInputAction.IncrementCounter:
                // The counter actions always step by exactly 1.
                result = _panelControlService.IncrementCounter(layoutId, controlId, 1);
                break;
            case ExternalInputAction.DecrementCounter:
                result = _panelControlService.DecrementCounter(layoutId, controlId, 1);
                break;
            case ExternalInputAction.ResetCounter:
                result = _panelControlService.ResetCounter(layoutId, controlId);
                break;
        }
        if (result != null && result.Success)
        {
            NotifySubscribers(layoutId, new ExternalPanelEvent
            {
                PanelId = panelId,
                PanelName = GetPanel(layoutId, panelId)?.Name ?? "",
                EventType = ExternalPanelEventType.InputRouted,
                HardwareAddress = inputEvent.HardwareAddress,
                ControlId = controlId
            });
            return ExternalInputResult.Ok(controlId, binding.Action);
        }
        // Uses the service's error message when there is one; a null result falls back to the
        // generic text.
        return ExternalInputResult.Fail(result?.ErrorMessage ?? "Action failed");
    }

    /// <summary>
    /// An unknown layout returns at once. On a binding's first evaluation no previous value is
    /// stored, so a command is always queued. After that, a command is queued only when the value
    /// differs.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        if (!_outputBindings.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<ExternalOutputBinding>>? layoutBindings))
        {
            return;
        }
        foreach (var (panelId2, bindings2) in layoutBindings)
        {
            // The per-panel store of last values is created the first time the panel is ticked.
            Dictionary<Guid, object?> lastValues = _lastOutputValues.GetOrAdd(layoutId, (Guid _) => new ConcurrentDictionary<Guid, Dictionary<Guid, object?>>()).GetOrAdd(panelId2, (Guid _) => new Dictionary<Guid, object?>());
            foreach (ExternalOutputBinding binding in bindings2)
            {
                PanelControlState controlState = _panelControlService.GetControlState(layoutId, binding.SourceControlId);
                object? newValue = EvaluateOutputCondition(controlState, binding);
                // object.Equals compares boxed values by value, so 1 equals 1, but a boxed int 1
                // and a decimal 1m are not equal. Example: an output that stays true queues one
                // command on the first tick, then none until it turns false.
                if (!lastValues.TryGetValue(binding.Id, out object? oldValue) || !object.Equals(newValue, oldValue))
                {
                    lastValues[binding.Id] = newValue;
                    // Appends to the panel's pending list, creating the layout and panel entries
                    // if they are missing.
                    _pendingOutputs.GetOrAdd(layoutId, (Guid _) => new ConcurrentDictionary<Guid, List<HardwareOutputCommand>>()).GetOrAdd(panelId2, (Guid _) => new List<HardwareOutputCommand>()).Add(new HardwareOutputCommand
                    {
                        HardwareAddress = binding.HardwareAddress,
                        OutputType = binding.OutputType,
                        Value = newValue
                    });
                }
            }
        }
    }

    public IReadOnlyList<HardwareOutputCommand> GetPendingOutputCommands(Guid layoutId, Guid panelId)
    {
        // Returns a copy and leaves the queue untouched; only AcknowledgeOutputCommands removes
        // commands.
        return (_pendingOutputs.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<HardwareOutputCommand>>? layoutOutputs) && layoutOutputs.TryGetValue(panelId, out List<HardwareOutputCommand>? commands) ? commands.ToList() : Array.Empty<HardwareOutputCommand>());
    }

    public void AcknowledgeOutputCommands(Guid layoutId, Guid panelId)
    {
        List<HardwareOutputCommand>? commands;
        if (_pendingOutputs.TryGetValue(layoutId, out ConcurrentDictionary<Guid, List<HardwareOutputCommand>>? layoutOutputs) && layoutOutputs.TryGetValue(panelId, out commands))
        {
            // Clears the whole list, including any command queued after the caller's last
            // GetPendingOutputCommands.
            commands.Clear();
        }
    }

    /// <summary>
    /// The returned object removes this callback when disposed. List.Remove takes out only one
    /// matching entry, so a delegate subscribed twice must be disposed twice. The lambda captures
    /// the same list instance that the callback was added to.
    /// </summary>
    public IDisposable Subscribe(Guid layoutId, Action<ExternalPanelEvent> callback)
    {
        List<Action<ExternalPanelEvent>> subs = _subscribers.GetOrAdd(layoutId, (Guid _) => new List<Action<ExternalPanelEvent>>());
        lock (subs) subs.Add(callback);
        return new Unsubscriber(delegate
        {
            lock (subs) subs.Remove(callback);
        });
    }

    /// <summary>
    /// Returns OnTrueValue when the binding's condition holds and OnFalseValue when it does not.
    /// Any condition this switch does not list counts as not met.
    /// </summary>
    private object? EvaluateOutputCondition(PanelControlState state, ExternalOutputBinding binding)
    {
        bool conditionMet;
        switch (binding.Condition)
        {
            case ExternalOutputCondition.ControlIsOn:
                conditionMet = state.IsOn;
                break;
            case ExternalOutputCondition.ControlIsOff:
                conditionMet = !state.IsOn;
                break;
            case ExternalOutputCondition.IndicatorIsOn:
                conditionMet = state.IndicatorState == IndicatorState.On;
                break;
            case ExternalOutputCondition.IndicatorIsFlashing:
                // Both flashing speeds count as flashing.
                conditionMet = state.IndicatorState == IndicatorState.Flashing || state.IndicatorState == IndicatorState.FlashingFast;
                break;
            case ExternalOutputCondition.CounterAboveThreshold:
                {
                    // CounterAboveThreshold takes its threshold from OnTrueValue, and that same value
                    // is returned when the condition holds. If OnTrueValue is not a boxed int, the
                    // condition is false and OnFalseValue is sent. Example: with threshold 3, a
                    // counter at 4 sends 3 and a counter at 3 sends OnFalseValue.
                    if (binding.OnTrueValue is int threshold)
                    {
                        conditionMet = state.CounterValue > threshold;
                        break;
                    }
                    conditionMet = false;
                    break;
                }
            case ExternalOutputCondition.SliderAboveValue:
                {
                    // As with the counter case, OnTrueValue serves as both the threshold and the
                    // value sent, and it must be a boxed decimal. Example: with 4.5, a slider at 5
                    // sends 4.5 and a slider at 4.5 sends OnFalseValue.
                    if (binding.OnTrueValue is decimal sliderThreshold)
                    {
                        conditionMet = state.SliderValue > sliderThreshold;
                        break;
                    }
                    conditionMet = false;
                    break;
                }
            case ExternalOutputCondition.TextDisplayValue:
                conditionMet = true;
                break;
            default:
                conditionMet = false;
                break;
        }
        // TextDisplayValue ignores OnTrueValue and OnFalseValue and sends the control's text display
        // value, so a text output follows the display rather than a fixed pair of values.
        if (binding.Condition == ExternalOutputCondition.TextDisplayValue)
        {
            return state.TextDisplayValue;
        }
        if (!conditionMet)
        {
            return binding.OnFalseValue;
        }
        return binding.OnTrueValue;
    }

    /// <summary>
    /// Callbacks run synchronously on the caller's thread. The list is copied under its lock and
    /// invoked outside it, so a callback can subscribe or unsubscribe without changing the list
    /// during enumeration. An exception from one callback is logged, and the remaining callbacks
    /// still run.
    /// </summary>
    private void NotifySubscribers(Guid layoutId, ExternalPanelEvent evt)
    {
        if (!_subscribers.TryGetValue(layoutId, out List<Action<ExternalPanelEvent>>? subs))
        {
            return;
        }
        List<Action<ExternalPanelEvent>> snapshot;
        lock (subs) snapshot = subs.ToList();
        foreach (Action<ExternalPanelEvent> sub in snapshot)
        {
            try
            {
                sub(evt);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "External panel subscriber threw an exception");
            }
        }
    }

    /// <summary>
    /// Wraps the removal action that Subscribe builds; each call to Dispose runs that action again.
    /// </summary>
    private class Unsubscriber : IDisposable
    {
        private readonly Action _onDispose;

        public Unsubscriber(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            _onDispose();
        }
    }
}
