/*
 * Plain data shapes for a control panel: steps of an action chain, a snapshot of one control's
 * state, how an indicator follows a target, pages, radio-style button groups, the result of
 * running actions, and an audit event for a state change. Every property is init-only, so values
 * are fixed once an object initializer finishes, though the lists inside can still gain items.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// One action in a button's or page's on-press Action Chain.
/// </summary>
public class PanelBoundAction
{
    public PanelActionType ActionType { get; init; }
    public string? TargetId { get; init; }
    public object? Value { get; init; }
    public object? Value2 { get; init; }
    /// <summary>
    /// Delay in milliseconds attached to this step; zero unless the initializer sets it.
    /// </summary>
    public int DelayMs { get; init; }
    /// <summary>
    /// Optional condition for this step; null when none is given.
    /// </summary>
    public ConditionExpression? Condition { get; init; }
    public string? SoundId { get; init; }
}

/// <summary>
/// State of a single panel control.
/// </summary>
public class PanelControlState
{
    public Guid ControlId { get; init; }
    public string Name { get; init; } = string.Empty;
    public PanelControlType Type { get; init; }
    public bool IsOn { get; init; }
    public bool IsPressed { get; init; }
    public int RotaryPosition { get; init; }
    public decimal SliderValue { get; init; }
    public int CounterValue { get; init; }
    public bool IsLocked { get; init; }
    public bool IsDecommissioned { get; init; }
    public IndicatorState IndicatorState { get; init; }
    public string? TextDisplayValue { get; init; }
    public DateTime? LastActivatedUtc { get; init; }
    public int ActivationCount { get; init; }
}

/// <summary>
/// Indicator binding configuration.
/// </summary>
public class IndicatorBinding
{
    public IndicatorBindingType BindingType { get; init; }
    public string? TargetId { get; init; } // Control, variable, or button group ID
    /// <summary>
    /// A true binding shows On by default, while a false one shows the zero value of IndicatorState
    /// unless OnFalseState is set.
    /// </summary>
    public IndicatorState OnTrueState { get; init; } = IndicatorState.On;
    public IndicatorState OnFalseState { get; init; }
    public string? Color { get; init; }
    public string? FalseColor { get; init; }
    /// <summary>
    /// Defaults to 500 milliseconds when not set.
    /// </summary>
    public int HoldTimeMs { get; init; } = 500;
    public IndicatorMemoryMode MemoryMode { get; init; }
}

/// <summary>
/// A page in the panel hierarchy.
/// </summary>
public class PanelPage
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// A new page defaults to a 10 by 10 grid, giving 100 cells.
    /// </summary>
    public int GridRows { get; init; } = 10;
    public int GridColumns { get; init; } = 10;
    public string? Icon { get; init; }
    public int SortOrder { get; init; }
}

/// <summary>
/// A group of buttons with radio-style behavior.
/// </summary>
public class PanelButtonGroup
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public List<Guid> MemberControlIds { get; init; } = [];
    public bool AllowNoneSelected { get; init; }
}

/// <summary>
/// Result of executing a panel action.
/// </summary>
public class PanelActionResult
{
    public bool Success { get; init; }
    public List<string> ExecutedActions { get; init; } = [];
    public string? ErrorMessage { get; init; }
    public int ActionsExecuted { get; init; }

    /// <summary>
    /// Count and descriptions are stored as given and never checked against each other, so Ok(3)
    /// reports three actions with an empty list; a null list becomes empty, so ExecutedActions is
    /// never null from here.
    /// </summary>
    public static PanelActionResult Ok(int count = 0, List<string>? descriptions = null) => new()
    {
        Success = true,
        ActionsExecuted = count,
        ExecutedActions = descriptions ?? []
    };

    /// <summary>
    /// Only the message is set, leaving ActionsExecuted at 0 and ExecutedActions empty.
    /// </summary>
    public static PanelActionResult Fail(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };
}

/// <summary>
/// Panel state change event for audit logging.
/// </summary>
public class PanelControlEvent
{
    public Guid ControlId { get; init; }
    public string ControlName { get; init; } = string.Empty;
    public PanelControlType ControlType { get; init; }
    public PanelControlEventType EventType { get; init; }
    public object? OldValue { get; init; }
    public object? NewValue { get; init; }
    /// <summary>
    /// Set to the current UTC time when the event object is created, unless the initializer
    /// supplies one.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
