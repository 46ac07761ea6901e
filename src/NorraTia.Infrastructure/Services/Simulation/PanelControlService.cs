/*
 * Keeps an in-memory model of control panels per layout: control definitions, runtime state, pages
 * and button groups, each held in concurrent dictionaries keyed first by layout id. Operator calls
 * (press, release, toggle, rotary, slider, key switch, counter) look up the definition, check the
 * decommission and lock flags, change the control's state object, run its bound action list
 * through ExecuteActions and then publish a PanelControlEvent to that layout's subscribers.
 * ProcessTick, called with the elapsed time, refreshes text displays from variables and
 * re-evaluates indicator bindings against the simulation snapshot, applying memory modes and flash
 * timing. Every collaborator after the logger may be null, and ExecuteActions then only describes
 * actions instead of dispatching them. State is created lazily by GetState, so reads for unknown
 * controls return a fresh default state rather than failing.
 */
using System.Collections.Concurrent;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Hardware;
using NorraTia.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Simulation;

public class PanelControlService : IPanelControlService
{
    private readonly ILogger<PanelControlService> _logger;
    /// <summary>
    /// Optional collaborators, each null-checked where it is used, so the service still runs
    /// without a dispatcher, engine, variables service or route service; the matching bindings and
    /// dispatch are then reduced or disabled.
    /// </summary>
    private readonly IActionDispatchService? _actionDispatch;
    private readonly ISimulationEngine? _simulationEngine;
    private readonly IVariablesAndMacrosService? _variablesService;
    private readonly IRouteDefinitionService? _routeDefinitionService;

    /// <summary>
    /// Control definitions per layout, keyed by control id. Within this class a definition is
    /// replaced whole (see BindIndicator) rather than edited in place.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, PanelControlDefinition>> _controls = new();
    /// <summary>
    /// Runtime state per control. RegisterControl, UnregisterControl and UnregisterPage keep it in
    /// step with _controls, but GetState can also add entries for ids that have no definition.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, InternalControlState>> _states = new();
    /// <summary>
    /// Pages per layout, keyed by the page's string id; RegisterPage overwrites an entry with the
    /// same id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, PanelPage>> _pages = new();
    /// <summary>
    /// Button groups per layout, keyed by string group id. RegisterControl adds to a group's
    /// MemberControlIds in place, so a registered group object is shared, not copied.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, PanelButtonGroup>> _groups = new();
    /// <summary>
    /// Callbacks per layout. Each list is a plain List whose own instance serves as the lock for
    /// Subscribe, unsubscribe and NotifySubscribers.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<Action<PanelControlEvent>>> _subscribers = new();

    public PanelControlService(
        ILogger<PanelControlService> logger,
        IActionDispatchService? actionDispatch = null,
        ISimulationEngine? simulationEngine = null,
        IVariablesAndMacrosService? variablesService = null,
        IRouteDefinitionService? routeDefinitionService = null)
    {
        _logger = logger;
        _actionDispatch = actionDispatch;
        _simulationEngine = simulationEngine;
        _variablesService = variablesService;
        _routeDefinitionService = routeDefinitionService;
    }

    public PanelControlDefinition RegisterControl(Guid layoutId, PanelControlRegistration request)
    {
        // Missing optional values fall back to fixed defaults: two rotary positions, a 0 to 100
        // slider with step 1, and counter initial value and threshold 0. An unnamed control gets
        // its type name, an underscore and the first six characters of a new Guid string; the Id
        // itself comes from the definition type, not from the request.
        var control = new PanelControlDefinition
        {
            Name = request.Name ?? $"{request.Type}_{Guid.NewGuid().ToString()[..6]}",
            Type = request.Type,
            PageId = request.PageId,
            GroupId = request.GroupId,
            GridRow = request.GridRow,
            GridColumn = request.GridColumn,
            GridSpanColumns = request.GridSpanColumns,
            GridSpanRows = request.GridSpanRows,
            Color = request.Color,
            Icon = request.Icon,
            Label = request.Label,
            Tooltip = request.Tooltip,
            IsLocked = request.IsLocked,
            DefaultState = request.DefaultState,
            RotaryPositions = request.RotaryPositions ?? 2,
            RotaryLabels = request.RotaryLabels ?? new(),
            SliderMin = request.SliderMin ?? 0,
            SliderMax = request.SliderMax ?? 100,
            SliderStep = request.SliderStep ?? 1,
            Actions = request.Actions,
            ReleaseActions = request.ReleaseActions ?? new(),
            OffActions = request.OffActions ?? new(),
            IndicatorBinding = request.IndicatorBinding,
            CounterInitialValue = request.CounterInitialValue ?? 0,
            CounterThreshold = request.CounterThreshold ?? 0,
            CounterDirection = request.CounterDirection,
            ThresholdActions = request.ThresholdActions ?? new(),
            CounterAutoReset = request.CounterAutoReset,
            TextFormat = request.TextFormat,
            TextBindingVariable = request.TextBindingVariable,
            TextMaxLength = request.TextMaxLength,
            AccessoryType = request.AccessoryType,
            DccAddress = request.DccAddress,
            DccSubAddress = request.DccSubAddress
        };

        // The definition is stored under its Id, overwriting any earlier entry with that Id in
        // this layout.
        _controls.GetOrAdd(layoutId, _ => new())[control.Id] = control;
        // Initial state mirrors the request: IsOn starts at DefaultState, the slider at SliderMin
        // (0 when unset) and the counter at the initial value, so ResetAll and ResetCounter later
        // return to the same starting points.
        _states.GetOrAdd(layoutId, _ => new())[control.Id] = new InternalControlState
        {
            IsOn = request.DefaultState,
            SliderValue = request.SliderMin ?? 0,
            IsLocked = request.IsLocked,
            CounterValue = request.CounterInitialValue ?? 0
        };

        // Register in group if specified
        if (!string.IsNullOrEmpty(request.GroupId))
        {
            // The group must already have been added with RegisterGroup; a control registered
            // before its group is not added to the member list, and the Contains check keeps an id
            // from being listed twice.
            var groups = _groups.GetOrAdd(layoutId, _ => new());
            if (groups.TryGetValue(request.GroupId, out var group) &&
                !group.MemberControlIds.Contains(control.Id))
            {
                group.MemberControlIds.Add(control.Id);
            }
        }

        _logger.LogInformation("Registered panel control {Name} ({Type}) at ({Row},{Col})",
            control.Name, control.Type, control.GridRow, control.GridColumn);

        return control;
    }

    /// <summary>
    /// Removes only the definition and its state; the id stays in any group's MemberControlIds, and
    /// a later group selection would give it a fresh default state through GetState.
    /// </summary>
    public void UnregisterControl(Guid layoutId, Guid controlId)
    {
        if (_controls.TryGetValue(layoutId, out var controls))
            controls.TryRemove(controlId, out _);
        if (_states.TryGetValue(layoutId, out var states))
            states.TryRemove(controlId, out _);
    }

    public PanelControlDefinition? GetControl(Guid layoutId, Guid controlId)
    {
        // Null covers both an unknown layout and an unknown control id.
        if (_controls.TryGetValue(layoutId, out var c) && c.TryGetValue(controlId, out var def))
            return def;
        return null;
    }

    public IReadOnlyList<PanelControlDefinition> GetControls(Guid layoutId)
    {
        // Sorted by page, then row, then column; with the default string comparer, controls with a
        // null PageId come first.
        if (_controls.TryGetValue(layoutId, out var c))
            return c.Values.OrderBy(c => c.PageId).ThenBy(c => c.GridRow).ThenBy(c => c.GridColumn).ToList();
        return Array.Empty<PanelControlDefinition>();
    }

    public IReadOnlyList<PanelControlDefinition> GetControlsByPage(Guid layoutId, string pageId)
    {
        // Filtering after GetControls keeps the page, row and column order in the result.
        return GetControls(layoutId).Where(c => c.PageId == pageId).ToList();
    }

    public IReadOnlyList<PanelControlDefinition> GetControlsByGroup(Guid layoutId, string groupId)
    {
        return GetControls(layoutId).Where(c => c.GroupId == groupId).ToList();
    }

    /// <summary>
    /// Guards run in order: existence, decommission, lock. A control is blocked only when both the
    /// definition and its runtime state are locked; the state flag starts from the request's
    /// IsLocked.
    /// </summary>
    public PanelActionResult PressButton(Guid layoutId, Guid controlId)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (GetState(layoutId, controlId).IsDecommissioned) return PanelActionResult.Fail("Control is decommissioned");
        if (def.IsLocked && GetState(layoutId, controlId).IsLocked) return PanelActionResult.Fail("Control is locked");

        var state = GetState(layoutId, controlId);
        // IsPressed stays true until ReleaseButton clears it; ActivationCount and LastActivatedUtc
        // are updated on every accepted press.
        state.IsPressed = true;
        state.LastActivatedUtc = DateTime.UtcNow;
        state.ActivationCount++;

        // A toggle switch flips IsOn and runs Actions when it turns on and OffActions when it
        // turns off. For example, IsOn false becomes true, Actions run and a ToggledOn event
        // carries NewValue true. Returning here means toggles never take part in group selection.
        if (def.Type == PanelControlType.ToggleSwitch)
        {
            state.IsOn = !state.IsOn;
            var actions = state.IsOn ? def.Actions : def.OffActions;
            var executed = ExecuteActions(layoutId, actions);
            NotifySubscribers(layoutId, new PanelControlEvent
            {
                ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
                EventType = state.IsOn ? PanelControlEventType.ToggledOn : PanelControlEventType.ToggledOff,
                NewValue = state.IsOn
            });
            return PanelActionResult.Ok(executed.Count, executed);
        }

        // Group selection for non-toggle
        if (!string.IsNullOrEmpty(def.GroupId))
        {
            // For other types with a GroupId, other members that are on are switched off (running
            // their OffActions) and this control is marked on before its own Actions run.
            HandleGroupSelection(layoutId, def.GroupId, controlId);
        }

        // Descriptions returned by group members' OffActions are not part of this result; only
        // this control's Actions are counted.
        var executed2 = ExecuteActions(layoutId, def.Actions);
        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.Pressed
        });
        return PanelActionResult.Ok(executed2.Count, executed2);
    }

    /// <summary>
    /// Release has no lock check and does not change ActivationCount or LastActivatedUtc.
    /// ReleaseActions default to an empty list, so most controls run nothing here.
    /// </summary>
    public PanelActionResult ReleaseButton(Guid layoutId, Guid controlId)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (GetState(layoutId, controlId).IsDecommissioned) return PanelActionResult.Fail("Control is decommissioned");

        var state = GetState(layoutId, controlId);
        state.IsPressed = false;

        var executed = ExecuteActions(layoutId, def.ReleaseActions);
        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.Released
        });
        return PanelActionResult.Ok(executed.Count, executed);
    }

    /// <summary>
    /// Unlike PressButton, this does not check the control type, and it runs Actions or OffActions
    /// and raises the event even when isOn equals the current value, counting every call as an
    /// activation.
    /// </summary>
    public PanelActionResult SetToggle(Guid layoutId, Guid controlId, bool isOn)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (GetState(layoutId, controlId).IsDecommissioned) return PanelActionResult.Fail("Control is decommissioned");
        if (def.IsLocked && GetState(layoutId, controlId).IsLocked) return PanelActionResult.Fail("Control is locked");

        var state = GetState(layoutId, controlId);
        var oldValue = state.IsOn;
        state.IsOn = isOn;
        state.LastActivatedUtc = DateTime.UtcNow;
        state.ActivationCount++;

        var actions = isOn ? def.Actions : def.OffActions;
        var executed = ExecuteActions(layoutId, actions);

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = isOn ? PanelControlEventType.ToggledOn : PanelControlEventType.ToggledOff,
            OldValue = oldValue, NewValue = isOn
        });

        return PanelActionResult.Ok(executed.Count, executed);
    }

    /// <summary>
    /// Valid positions run from 0 to RotaryPositions minus 1; with the default of 2, positions 0
    /// and 1 pass and 2 fails with "Position must be 0-1". There is no lock check, and the same
    /// Actions run whatever the position.
    /// </summary>
    public PanelActionResult SetRotaryPosition(Guid layoutId, Guid controlId, int position)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (GetState(layoutId, controlId).IsDecommissioned) return PanelActionResult.Fail("Control is decommissioned");
        if (position < 0 || position >= def.RotaryPositions)
            return PanelActionResult.Fail($"Position must be 0-{def.RotaryPositions - 1}");

        var state = GetState(layoutId, controlId);
        var oldValue = state.RotaryPosition;
        state.RotaryPosition = position;
        state.LastActivatedUtc = DateTime.UtcNow;
        state.ActivationCount++;

        var executed = ExecuteActions(layoutId, def.Actions);

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.RotaryChanged, OldValue = oldValue, NewValue = position
        });

        return PanelActionResult.Ok(executed.Count, executed);
    }

    public PanelActionResult SetSliderValue(Guid layoutId, Guid controlId, decimal value)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (GetState(layoutId, controlId).IsDecommissioned) return PanelActionResult.Fail("Control is decommissioned");

        // Out-of-range input is clamped, not rejected: with the default 0 to 100 range, 150
        // becomes 100 and -5 becomes 0. SliderStep is not applied, and Math.Clamp throws if
        // SliderMin exceeds SliderMax.
        value = Math.Clamp(value, def.SliderMin, def.SliderMax);

        var state = GetState(layoutId, controlId);
        var oldValue = state.SliderValue;
        state.SliderValue = value;
        // Slider moves update LastActivatedUtc but do not increment ActivationCount.
        state.LastActivatedUtc = DateTime.UtcNow;

        var executed = ExecuteActions(layoutId, def.Actions);

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.SliderChanged, OldValue = oldValue, NewValue = value
        });

        return PanelActionResult.Ok(executed.Count, executed);
    }

    /// <summary>
    /// This skips the lock check on purpose of its own type: turning the key is how the state lock
    /// changes. unlock true clears IsLocked, sets IsOn and runs Actions; unlock false sets
    /// IsLocked, clears IsOn and runs OffActions.
    /// </summary>
    public PanelActionResult TurnKeySwitch(Guid layoutId, Guid controlId, bool unlock)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (GetState(layoutId, controlId).IsDecommissioned) return PanelActionResult.Fail("Control is decommissioned");
        if (def.Type != PanelControlType.KeySwitch) return PanelActionResult.Fail("Not a key switch");

        var state = GetState(layoutId, controlId);
        state.IsLocked = !unlock;
        state.IsOn = unlock;
        state.LastActivatedUtc = DateTime.UtcNow;
        state.ActivationCount++;

        var actions = unlock ? def.Actions : def.OffActions;
        var executed = ExecuteActions(layoutId, actions);

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.KeyTurned, NewValue = unlock
        });

        return PanelActionResult.Ok(executed.Count, executed);
    }

    /// <summary>
    /// Counter methods do not check decommission or lock. The amount is added as given, so a
    /// negative amount can lower the value below zero, unlike DecrementCounter, which floors at
    /// zero.
    /// </summary>
    public PanelActionResult IncrementCounter(Guid layoutId, Guid controlId, int amount = 1)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (def.Type != PanelControlType.Counter) return PanelActionResult.Fail("Not a counter");

        var state = GetState(layoutId, controlId);
        var oldValue = state.CounterValue;
        state.CounterValue += amount;

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.CounterChanged, OldValue = oldValue, NewValue = state.CounterValue
        });

        // The threshold is checked after the CounterChanged event, so subscribers see the raised
        // value before any threshold event or auto-reset.
        return CheckThreshold(layoutId, controlId, def, state);
    }

    /// <summary>
    /// The value never goes below zero, e.g. 2 minus 5 gives 0. Decrementing never runs the
    /// threshold check.
    /// </summary>
    public PanelActionResult DecrementCounter(Guid layoutId, Guid controlId, int amount = 1)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (def.Type != PanelControlType.Counter) return PanelActionResult.Fail("Not a counter");

        var state = GetState(layoutId, controlId);
        var oldValue = state.CounterValue;
        state.CounterValue = Math.Max(0, state.CounterValue - amount);

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.CounterChanged, OldValue = oldValue, NewValue = state.CounterValue
        });

        return PanelActionResult.Ok();
    }

    /// <summary>
    /// Negative input is stored as 0. The threshold check runs only when the new value reaches a
    /// positive threshold, matching the test inside CheckThreshold.
    /// </summary>
    public PanelActionResult SetCounterValue(Guid layoutId, Guid controlId, int value)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (def.Type != PanelControlType.Counter) return PanelActionResult.Fail("Not a counter");

        var state = GetState(layoutId, controlId);
        var oldValue = state.CounterValue;
        state.CounterValue = Math.Max(0, value);

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.CounterChanged, OldValue = oldValue, NewValue = state.CounterValue
        });

        if (def.CounterThreshold > 0 && state.CounterValue >= def.CounterThreshold)
            return CheckThreshold(layoutId, controlId, def, state);

        return PanelActionResult.Ok();
    }

    /// <summary>
    /// Returns to CounterInitialValue from the definition, not to zero, and raises CounterChanged
    /// but no threshold check.
    /// </summary>
    public PanelActionResult ResetCounter(Guid layoutId, Guid controlId)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return PanelActionResult.Fail("Control not found");
        if (def.Type != PanelControlType.Counter) return PanelActionResult.Fail("Not a counter");

        var state = GetState(layoutId, controlId);
        var oldValue = state.CounterValue;
        state.CounterValue = def.CounterInitialValue;

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.CounterChanged, OldValue = oldValue, NewValue = state.CounterValue
        });

        return PanelActionResult.Ok();
    }

    /// <summary>
    /// An unknown control reads as 0, and the GetState call leaves a default state entry behind.
    /// </summary>
    public int GetCounterValue(Guid layoutId, Guid controlId)
    {
        return GetState(layoutId, controlId).CounterValue;
    }

    /// <summary>
    /// A threshold of zero or less disables this check. With threshold 5, auto-reset on and initial
    /// value 0: the count goes 4 to 5, ThresholdActions run, CounterThresholdReached carries 5,
    /// then the value silently drops to 0 with no further event. Without auto-reset, every later
    /// increment that leaves the value at 5 or more fires again.
    /// </summary>
    private PanelActionResult CheckThreshold(Guid layoutId, Guid controlId, PanelControlDefinition def, InternalControlState state)
    {
        if (def.CounterThreshold <= 0 || state.CounterValue < def.CounterThreshold)
            return PanelActionResult.Ok();

        var executed = ExecuteActions(layoutId, def.ThresholdActions);

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = def.Name, ControlType = def.Type,
            EventType = PanelControlEventType.CounterThresholdReached, NewValue = state.CounterValue
        });

        if (def.CounterAutoReset)
            state.CounterValue = def.CounterInitialValue;

        return PanelActionResult.Ok(executed.Count, executed);
    }

    /// <summary>
    /// Builds a fresh snapshot for callers. An unknown control gives an empty name, type Pushbutton
    /// and default values. Flash phase, latch and hold fields are not copied out.
    /// </summary>
    public PanelControlState GetControlState(Guid layoutId, Guid controlId)
    {
        var def = GetControl(layoutId, controlId);
        var state = GetState(layoutId, controlId);
        return new PanelControlState
        {
            ControlId = controlId,
            Name = def?.Name ?? "",
            Type = def?.Type ?? PanelControlType.Pushbutton,
            IsOn = state.IsOn,
            IsPressed = state.IsPressed,
            RotaryPosition = state.RotaryPosition,
            SliderValue = state.SliderValue,
            CounterValue = state.CounterValue,
            IsLocked = state.IsLocked,
            IsDecommissioned = state.IsDecommissioned,
            IndicatorState = state.IndicatorState,
            TextDisplayValue = state.TextDisplayValue,
            LastActivatedUtc = state.LastActivatedUtc,
            ActivationCount = state.ActivationCount
        };
    }

    public IReadOnlyList<PanelControlState> GetAllControlStates(Guid layoutId)
    {
        // States follow the page, row and column order of GetControls.
        return GetControls(layoutId).Select(c => GetControlState(layoutId, c.Id)).ToList();
    }

    /// <summary>
    /// A manual set clears the latch and the hold timer, which is the only place a Latching-mode
    /// indicator is released. A bound indicator can still be overwritten by the next tick.
    /// </summary>
    public void SetIndicatorState(Guid layoutId, Guid controlId, IndicatorState indicatorState)
    {
        // Neither the definition nor the decommission flag is checked, and the event always
        // reports IndicatorLamp as the type. Unlike a change made in ProcessTick, the flash
        // accumulator and phase are left as they were.
        var state = GetState(layoutId, controlId);
        var oldState = state.IndicatorState;
        state.IndicatorState = indicatorState;
        state.IsLatched = false;
        state.MemoryHoldAccumulator = TimeSpan.Zero;

        NotifySubscribers(layoutId, new PanelControlEvent
        {
            ControlId = controlId, ControlName = GetControl(layoutId, controlId)?.Name ?? "",
            ControlType = PanelControlType.IndicatorLamp,
            EventType = PanelControlEventType.IndicatorChanged,
            OldValue = oldState, NewValue = indicatorState
        });
    }

    /// <summary>
    /// Copies the listed fields from the old definition into a new one carrying the given binding
    /// and stores it under the same id; an unknown control is ignored. The state entry is
    /// untouched, so HasInitialBindingState from an earlier binding stays set and the first-tick
    /// handling does not run again.
    /// </summary>
    public void BindIndicator(Guid layoutId, Guid controlId, IndicatorBinding binding)
    {
        var def = GetControl(layoutId, controlId);
        if (def == null) return;

        var controls = _controls.GetOrAdd(layoutId, _ => new());
        controls[controlId] = new PanelControlDefinition
        {
            Id = def.Id, Name = def.Name, Type = def.Type, PageId = def.PageId, GroupId = def.GroupId,
            GridRow = def.GridRow, GridColumn = def.GridColumn, GridSpanColumns = def.GridSpanColumns,
            GridSpanRows = def.GridSpanRows, Color = def.Color, Icon = def.Icon, Label = def.Label,
            Tooltip = def.Tooltip, IsLocked = def.IsLocked, DefaultState = def.DefaultState,
            RotaryPositions = def.RotaryPositions, RotaryLabels = def.RotaryLabels,
            SliderMin = def.SliderMin, SliderMax = def.SliderMax, SliderStep = def.SliderStep,
            Actions = def.Actions, ReleaseActions = def.ReleaseActions, OffActions = def.OffActions,
            IndicatorBinding = binding
        };
    }

    /// <summary>
    /// Resets only the on, pressed, rotary, slider and indicator values to their starting points.
    /// Counters, locks, decommission flags, activation counts, text, latch, hold and flash fields
    /// keep their values, and no events are raised.
    /// </summary>
    public void ResetAll(Guid layoutId)
    {
        if (_states.TryGetValue(layoutId, out var states))
        {
            foreach (var kvp in states)
            {
                var def = GetControl(layoutId, kvp.Key);
                kvp.Value.IsOn = def?.DefaultState ?? false;
                kvp.Value.IsPressed = false;
                kvp.Value.RotaryPosition = 0;
                kvp.Value.SliderValue = def?.SliderMin ?? 0;
                kvp.Value.IndicatorState = IndicatorState.Off;
            }
        }
    }

    public void Decommission(Guid layoutId, Guid controlId)
    {
        // A decommissioned control fails press, release, toggle, rotary, slider and key-switch
        // calls and is skipped by ProcessTick; the counter methods and SetIndicatorState do not
        // check the flag. Calling this for an unknown id creates a state entry.
        GetState(layoutId, controlId).IsDecommissioned = true;
    }

    public void Recommission(Guid layoutId, Guid controlId)
    {
        GetState(layoutId, controlId).IsDecommissioned = false;
    }

    public bool IsDecommissioned(Guid layoutId, Guid controlId)
    {
        return GetState(layoutId, controlId).IsDecommissioned;
    }

    public void RegisterPage(Guid layoutId, PanelPage page)
    {
        var pages = _pages.GetOrAdd(layoutId, _ => new());
        // Re-registering a page id replaces the stored page object.
        pages[page.Id] = page;
    }

    public void UnregisterPage(Guid layoutId, string pageId)
    {
        if (_pages.TryGetValue(layoutId, out var pages))
            pages.TryRemove(pageId, out _);
        // Remove all controls on this page
        if (_controls.TryGetValue(layoutId, out var controls))
        {
            // The matching ids are copied with ToList before any removal, so the dictionary is not
            // changed while the query is still reading it. Group member lists keep the removed
            // ids.
            foreach (var id in controls.Values.Where(c => c.PageId == pageId).Select(c => c.Id).ToList())
            {
                controls.TryRemove(id, out _);
                if (_states.TryGetValue(layoutId, out var states))
                    states.TryRemove(id, out _);
            }
        }
    }

    public IReadOnlyList<PanelPage> GetPages(Guid layoutId)
    {
        // Pages come back sorted by SortOrder; for equal values OrderBy keeps dictionary
        // enumeration order, which is unspecified.
        if (_pages.TryGetValue(layoutId, out var pages))
            return pages.Values.OrderBy(p => p.SortOrder).ToList();
        return Array.Empty<PanelPage>();
    }

    public void RegisterGroup(Guid layoutId, PanelButtonGroup group)
    {
        var groups = _groups.GetOrAdd(layoutId, _ => new());
        // Replacing a group swaps in the new object's MemberControlIds, dropping members that
        // RegisterControl had added to the old one.
        groups[group.Id] = group;
    }

    public IReadOnlyList<PanelButtonGroup> GetGroups(Guid layoutId)
    {
        if (_groups.TryGetValue(layoutId, out var groups))
            return groups.Values.ToList();
        return Array.Empty<PanelButtonGroup>();
    }

    /// <summary>
    /// Disposing the returned handle removes the callback. The list is a plain List, so subscribe,
    /// dispose and notification lock it.
    /// </summary>
    public IDisposable Subscribe(Guid layoutId, Action<PanelControlEvent> callback)
    {
        // Registering the same callback twice makes it run twice per event; each handle's
        // List.Remove removes one matching occurrence.
        var subs = _subscribers.GetOrAdd(layoutId, _ => new());
        lock (subs) subs.Add(callback);
        return new Unsubscriber(() => { lock (subs) subs.Remove(callback); });
    }

    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        // The simulation snapshot is fetched once per tick and shared by every binding; it is null
        // when no engine is present, which EvaluateIndicatorBinding handles.
        if (!_states.TryGetValue(layoutId, out var states)) return;
        var simState = _simulationEngine?.GetState(layoutId);

        foreach (var kvp in states)
        {
            var def = GetControl(layoutId, kvp.Key);
            // The loop walks state entries, so entries GetState created for ids with no definition
            // are skipped here, as are decommissioned controls.
            if (def == null || kvp.Value.IsDecommissioned) continue;

            // Text element binding refresh
            if (def.Type == PanelControlType.TextDisplay && def.TextBindingVariable != null && _variablesService != null)
            {
                // An event fires only when the formatted text changes. TextDisplayValue starts
                // null, so even an empty string on the first tick counts as a change and reports
                // OldValue null.
                var text = FormatTextDisplay(
                    _variablesService.GetVariable(layoutId, def.TextBindingVariable),
                    def.TextFormat, def.TextMaxLength);
                if (text != kvp.Value.TextDisplayValue)
                {
                    var oldText = kvp.Value.TextDisplayValue;
                    kvp.Value.TextDisplayValue = text;
                    NotifySubscribers(layoutId, new PanelControlEvent
                    {
                        ControlId = kvp.Key, ControlName = def.Name, ControlType = def.Type,
                        EventType = PanelControlEventType.TextDisplayChanged,
                        OldValue = oldText, NewValue = text
                    });
                }
            }

            // Indicator binding evaluation
            if (def.Type == PanelControlType.IndicatorLamp && def.IndicatorBinding != null)
            {
                // The binding result picks OnTrueState or OnFalseState; the memory mode below then
                // decides whether that choice may be applied on this tick.
                var conditionTrue = EvaluateIndicatorBinding(layoutId, def.IndicatorBinding, simState);
                var newState = conditionTrue ? def.IndicatorBinding.OnTrueState : def.IndicatorBinding.OnFalseState;

                // Memory mode handling
                var memMode = def.IndicatorBinding.MemoryMode;
                var holdTime = TimeSpan.FromMilliseconds(def.IndicatorBinding.HoldTimeMs);
                // With no memory mode matched below, shouldEvaluate stays true and every tick
                // applies the current condition directly.
                var shouldEvaluate = true;

                // The first tick after a binding appears only records the condition, so an
                // indicator that starts true is not treated as a change that must wait out a hold
                // time; in Latching mode a condition already true latches at once.
                if (!kvp.Value.HasInitialBindingState)
                {
                    kvp.Value.HasInitialBindingState = true;
                    kvp.Value.LastBindingResult = conditionTrue;
                    if (memMode == IndicatorMemoryMode.Latching && conditionTrue)
                        kvp.Value.IsLatched = true; // Start in latched state if already true
                }
                else if (memMode == IndicatorMemoryMode.HoldDelay)
                {
                    // In HoldDelay mode a changed condition must persist for HoldTimeMs of
                    // accumulated elapsed time before it is accepted. For example, with a 300 ms
                    // hold and 100 ms ticks, the third differing tick reaches 300 ms and lets the
                    // new state through, while any tick back at the old result clears the
                    // accumulator.
                    if (conditionTrue != kvp.Value.LastBindingResult)
                    {
                        kvp.Value.MemoryHoldAccumulator += elapsed;
                        if (kvp.Value.MemoryHoldAccumulator < holdTime)
                            shouldEvaluate = false;
                        else
                            kvp.Value.MemoryHoldAccumulator = TimeSpan.Zero;
                    }
                    else
                        kvp.Value.MemoryHoldAccumulator = TimeSpan.Zero;
                }
                else if (memMode == IndicatorMemoryMode.Latching)
                {
                    // Once latched, evaluation stops entirely, so both LastBindingResult and the
                    // indicator state freeze until SetIndicatorState clears the latch. The tick on
                    // which the condition first turns true still applies, so the on state is
                    // shown.
                    if (kvp.Value.IsLatched) { shouldEvaluate = false; }
                    else if (conditionTrue)
                    {
                        kvp.Value.IsLatched = true;
                    }
                }
                else if (memMode == IndicatorMemoryMode.AntiFlicker)
                {
                    // This branch matches HoldDelay step for step, so both modes currently behave the
                    // same.
                    if (conditionTrue != kvp.Value.LastBindingResult)
                    {
                        kvp.Value.MemoryHoldAccumulator += elapsed;
                        if (kvp.Value.MemoryHoldAccumulator < holdTime)
                            shouldEvaluate = false;
                        else
                            kvp.Value.MemoryHoldAccumulator = TimeSpan.Zero;
                    }
                    else
                        kvp.Value.MemoryHoldAccumulator = TimeSpan.Zero;
                }

                // LastBindingResult moves only on accepted ticks, so in the hold modes it keeps
                // the last accepted result, and the hold compares each new condition against that.
                if (shouldEvaluate) kvp.Value.LastBindingResult = conditionTrue;

                // The indicator changes and an event fires only when the accepted state differs
                // from the current one.
                if (shouldEvaluate && kvp.Value.IndicatorState != newState)
                {
                    var oldIndicatorState = kvp.Value.IndicatorState;
                    kvp.Value.IndicatorState = newState;
                    // Restarting the flash phase on every state change makes a new Flashing or
                    // FlashingFast state begin from the dark half of its cycle.
                    kvp.Value.FlashAccumulator = TimeSpan.Zero;
                    kvp.Value.FlashOn = false;
                    NotifySubscribers(layoutId, new PanelControlEvent
                    {
                        ControlId = kvp.Key, ControlName = def.Name, ControlType = def.Type,
                        EventType = PanelControlEventType.IndicatorChanged,
                        OldValue = oldIndicatorState, NewValue = newState
                    });
                }

                // Flash timer
                if (kvp.Value.IndicatorState == IndicatorState.Flashing)
                {
                    kvp.Value.FlashAccumulator += elapsed;
                    // Flashing toggles FlashOn every 500 ms, a full on/off cycle of 1 s; FlashingFast
                    // below toggles every 200 ms. Only one toggle happens per tick, so a tick
                    // longer than the period does not catch up.
                    if (kvp.Value.FlashAccumulator >= TimeSpan.FromMilliseconds(500))
                    {
                        kvp.Value.FlashAccumulator = TimeSpan.Zero;
                        kvp.Value.FlashOn = !kvp.Value.FlashOn;
                    }
                }
                else if (kvp.Value.IndicatorState == IndicatorState.FlashingFast)
                {
                    kvp.Value.FlashAccumulator += elapsed;
                    if (kvp.Value.FlashAccumulator >= TimeSpan.FromMilliseconds(200))
                    {
                        kvp.Value.FlashAccumulator = TimeSpan.Zero;
                        kvp.Value.FlashOn = !kvp.Value.FlashOn;
                    }
                }
            }
        }
    }

    #region Private Helpers

    /// <summary>
    /// Returns false when there is no target or for Custom. A missing snapshot or service
    /// makes most cases false, but SignalClear and FlagmanClear compare with != and so come out
    /// true when the snapshot is null.
    /// </summary>
    private bool EvaluateIndicatorBinding(Guid layoutId, IndicatorBinding binding, LayoutSimulationState? simState)
    {
        if (binding.TargetId == null) return false;

        // A null TargetId gives false before any lookup. TurnoutDiverging maps to the Reverse
        // turnout state, and when the route service is null the RouteSet comparison is false.
        return binding.BindingType switch
        {
            IndicatorBindingType.BlockOccupied => simState?.IsBlockOccupied(binding.TargetId) == true,
            IndicatorBindingType.TurnoutNormal => simState?.GetSimulationTurnoutState(binding.TargetId) == SimulationTurnoutState.Normal,
            IndicatorBindingType.TurnoutDiverging => simState?.GetSimulationTurnoutState(binding.TargetId) == SimulationTurnoutState.Reverse,
            IndicatorBindingType.SignalClear => simState?.GetSignalAspect(binding.TargetId) != SignalAspect.Red,
            IndicatorBindingType.SignalStop => simState?.GetSignalAspect(binding.TargetId) == SignalAspect.Red,
            IndicatorBindingType.RouteSet => _routeDefinitionService?.GetRouteState(layoutId, binding.TargetId).Status == RouteStatus.Set,
            IndicatorBindingType.VariableTrue => _variablesService != null && IsVariableTruthy(_variablesService.GetVariable(layoutId, binding.TargetId)),
            IndicatorBindingType.Custom => false,
            IndicatorBindingType.FlagmanClear => simState?.IsBlockOccupied(binding.TargetId) != true,
            IndicatorBindingType.FlagmanOccupied => simState?.IsBlockOccupied(binding.TargetId) == true,
            _ => false
        };
    }

    /// <summary>
    /// A format string applies only to double, int and decimal values and follows the current
    /// culture; other types use ToString. The result is cut to maxLength, e.g. "123.456" with 5
    /// gives "123.4", and a maxLength of 0 blanks every non-empty value.
    /// </summary>
    private static string FormatTextDisplay(object? value, string? format, int maxLength)
    {
        var text = value switch
        {
            null => "",
            string s => s,
            double d when format != null => d.ToString(format),
            int i when format != null => i.ToString(format),
            decimal dec when format != null => dec.ToString(format),
            _ => value.ToString() ?? ""
        };
        if (text.Length > maxLength) text = text[..maxLength];
        return text;
    }

    /// <summary>
    /// String checks are case-sensitive, so "false" and "0" are false but "False" is true; any type
    /// not listed counts as true.
    /// </summary>
    private static bool IsVariableTruthy(object? value) => value switch
    {
        null => false,
        bool b => b,
        int i => i != 0,
        double d => d != 0,
        string s => !string.IsNullOrEmpty(s) && s != "0" && s != "false",
        _ => true
    };

    /// <summary>
    /// Creates the layout and control entries on demand, so every state read for an unknown id
    /// leaves behind a default entry: off, counter 0 and the default indicator state.
    /// </summary>
    private InternalControlState GetState(Guid layoutId, Guid controlId)
    {
        return _states.GetOrAdd(layoutId, _ => new())
            .GetOrAdd(controlId, _ => new());
    }

    /// <summary>
    /// Example: group members A, B and C with B on; pressing C turns B off, runs B's OffActions,
    /// raises GroupSelectionChanged for B, then marks C on. If the layout or group is not
    /// registered, the method returns before marking the selected control on.
    /// </summary>
    private void HandleGroupSelection(Guid layoutId, string groupId, Guid selectedControlId)
    {
        if (!_groups.TryGetValue(layoutId, out var groups)) return;
        if (!groups.TryGetValue(groupId, out var group)) return;

        foreach (var memberId in group.MemberControlIds)
        {
            if (memberId == selectedControlId) continue;
            var memberState = GetState(layoutId, memberId);
            if (memberState.IsOn)
            {
                memberState.IsOn = false;
                var memberDef = GetControl(layoutId, memberId);
                if (memberDef != null) ExecuteActions(layoutId, memberDef.OffActions);
                NotifySubscribers(layoutId, new PanelControlEvent
                {
                    ControlId = memberId, ControlName = memberDef?.Name ?? "",
                    ControlType = memberDef?.Type ?? PanelControlType.Pushbutton,
                    EventType = PanelControlEventType.GroupSelectionChanged,
                    OldValue = true, NewValue = false
                });
            }
        }

        // The selected control is marked on even if it is not in the member list, and no event is
        // raised for it here; PressButton raises Pressed afterwards.
        GetState(layoutId, selectedControlId).IsOn = true;
    }

    /// <summary>
    /// With a dispatcher, its ExecutedDescriptions are returned. Without one, nothing runs and each
    /// action is described as "ActionType → TargetId = Value", leaving out the target or value part
    /// when it is null.
    /// </summary>
    private List<string> ExecuteActions(Guid layoutId, List<PanelBoundAction> actions)
    {
        if (_actionDispatch != null)
        {
            var result = _actionDispatch.ExecuteActions(layoutId, actions);
            return result.ExecutedDescriptions;
        }

        var descs = new List<string>();
        foreach (var action in actions)
            descs.Add($"{action.ActionType}{(action.TargetId != null ? " → " + action.TargetId : "")}{(action.Value != null ? $" = {action.Value}" : "")}");
        return descs;
    }

    private void NotifySubscribers(Guid layoutId, PanelControlEvent evt)
    {
        if (!_subscribers.TryGetValue(layoutId, out var subs)) return;
        Action<PanelControlEvent>[] snapshot;
        // Callbacks run on a copy taken under the lock, so they can subscribe or unsubscribe
        // during notification without changing the list being read and without the lock being held
        // while they run.
        lock (subs) snapshot = subs.ToArray();
        foreach (var cb in snapshot)
        {
            // Callbacks run synchronously on the caller's thread; an exception is logged and the
            // remaining callbacks still receive the event.
            try { cb(evt); }
            catch (Exception ex) { _logger.LogWarning(ex, "Panel control subscriber error"); }
        }
    }

    #endregion

    /// <summary>
    /// Mutable per-control runtime values, one instance per control, written directly by the
    /// service methods and copied into PanelControlState for callers.
    /// </summary>
    private class InternalControlState
    {
        public bool IsOn { get; set; }
        public bool IsPressed { get; set; }
        public int RotaryPosition { get; set; }
        public decimal SliderValue { get; set; }
        public int CounterValue { get; set; }
        public bool IsLocked { get; set; }
        public bool IsDecommissioned { get; set; }
        public IndicatorState IndicatorState { get; set; }
        public string? TextDisplayValue { get; set; }
        public DateTime? LastActivatedUtc { get; set; }
        public int ActivationCount { get; set; }
        // Indicator flash state
        public TimeSpan FlashAccumulator { get; set; }
        /// <summary>
        /// Current lit phase of a flashing lamp, toggled by ProcessTick; it is not copied into
        /// PanelControlState.
        /// </summary>
        public bool FlashOn { get; set; }
        // Indicator memory mode state
        public bool LastBindingResult { get; set; }
        /// <summary>
        /// False until the first tick that evaluates a binding for this control; that tick only
        /// records the condition.
        /// </summary>
        public bool HasInitialBindingState { get; set; }
        /// <summary>
        /// Elapsed time for which the condition has differed from the last accepted result, used by
        /// HoldDelay and AntiFlicker and cleared by SetIndicatorState.
        /// </summary>
        public TimeSpan MemoryHoldAccumulator { get; set; }
        /// <summary>
        /// Set by the Latching mode when the condition is true; only SetIndicatorState clears it,
        /// and ResetAll leaves it set.
        /// </summary>
        public bool IsLatched { get; set; }
    }

    private class Unsubscriber : IDisposable
    {
        private readonly Action _onDispose;
        /// <summary>
        /// Holds the removal action created in Subscribe and runs it each time Dispose is called.
        /// </summary>
        public Unsubscriber(Action onDispose) => _onDispose = onDispose;
        public void Dispose() => _onDispose();
    }
}
