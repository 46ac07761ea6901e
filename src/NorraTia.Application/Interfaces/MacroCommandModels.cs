namespace NorraTia.Application.Interfaces;

/// <summary>
/// Macro Command definition — a named sequence of actions.
/// </summary>
public class MacroDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Unlike Name, the optional string fields here default to null, not empty.
    /// </summary>
    public string Description { get; init; }

    /// <summary>Optional category for UI grouping (e.g. "Yard Ops", "Passenger", "Freight").</summary>
    public string Category { get; init; }

    /// <summary>Optional keyboard shortcut assignment (e.g. "Ctrl+Shift+1").</summary>
    public string KeyboardShortcut { get; init; }

    /// <summary>Whether to show in the toolbar for quick access.</summary>
    public bool ShowInToolbar { get; init; }

    /// <summary>Icon identifier for toolbar button rendering.</summary>
    public string IconName { get; init; }

    /// <summary>Parameter names that can be substituted at execution time (e.g. targetSiding, engineAddress).</summary>
    public Dictionary<string, object> Parameters { get; init; } = new();

    /// <summary>Ordered sequence of actions this macro performs.</summary>
    public List<MacroAction> Actions { get; init; } = new();

    /// <summary>UTC creation timestamp.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Last execution time, used for recent-used ordering. Null if never executed.</summary>
    public DateTime? LastExecutedAtUtc { get; set; }

    /// <summary>Total times this macro has been invoked.</summary>
    public int ExecutionCount { get; set; }
}

/// <summary>
/// A single step within a macro sequence.
/// </summary>
public class MacroAction
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Action type determines which fields below are meaningful.</summary>
    public MacroActionType Type { get; init; }

    /// <summary>Target ID (e.g. turnout ID, signal block ID, engine ID).</summary>
    public string TargetId { get; init; }

    /// <summary>Primary value for the action (e.g. TurnoutDirection, SignalAspect, speed).</summary>
    public object Value { get; init; }

    /// <summary>Secondary value (e.g. duration for wait actions).</summary>
    public object Value2 { get; init; }

    /// <summary>Delay before executing this step (ms).</summary>
    public int DelayMs { get; set; }

    /// <summary>Conditional expression — only execute if this evaluates true.</summary>
    public ConditionExpression Condition { get; init; }

    /// <summary>Nested actions.</summary>
    public List<MacroAction> Children { get; init; } = new();

    /// <summary>Loop count — execute this action N times. Null means single execution.</summary>
    public int? LoopCount { get; init; }

    /// <summary>User-defined label for the step (e.g. "Set turnouts for yard lead").</summary>
    public string Label { get; init; }

    /// <summary>When this step was recorded (for record/playback features).</summary>
    public DateTime? RecordedAtUtc { get; init; }
}

/// <summary>Result of executing a macro — success, error, and optional output variables.</summary>
public class MacroExecutionResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Null on success; only Fail sets it.
    /// </summary>
    public string ErrorMessage { get; init; }
    public int ActionsExecuted { get; init; }
    public TimeSpan Duration { get; init; }

    /// <summary>Optional output variables from the macro.</summary>
    public Dictionary<string, object> OutputValues { get; init; } = new();

    /// <summary>Convenience factory for successful results.</summary>
    public static MacroExecutionResult Ok(int actionsExecuted, TimeSpan duration) => new()
    {
        Success = true,
        ActionsExecuted = actionsExecuted,
        Duration = duration
    };

    /// <summary>Convenience factory for failure results.</summary>
    public static MacroExecutionResult Fail(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };
}
