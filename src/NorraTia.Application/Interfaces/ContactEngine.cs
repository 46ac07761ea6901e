namespace NorraTia.Application.Interfaces;

// ─── Contact Registration Request ──────────────────────────────────────────

/// <summary>
/// Request model used to register a contact on a track block.
/// Contains all the configuration needed to create a contact
/// that will actively monitor train movement and execute actions.
/// </summary>
public class ContactRegistrationRequest
{
    /// <summary>Block ID where the contact is placed.</summary>
    public string BlockId { get; init; } = string.Empty;

    /// <summary>Optional display name for the contact.</summary>
    public string? Name { get; init; }

    /// <summary>Contact type.</summary>
    public ContactType Type { get; init; }

    /// <summary>Position within the block (0.0–1.0).</summary>
    public float Position { get; init; }

    /// <summary>Required travel direction to trigger this contact.</summary>
    public ContactDirection Direction { get; init; }

    /// <summary>
    /// Target speed for SpeedChange contacts, or speed limit for SpeedLimit contacts.
    /// </summary>
    public int? TargetSpeed { get; init; }

    /// <summary>DCC decoder address for DCC-type contacts.</summary>
    public int? DccAddress { get; init; }

    /// <summary>Contact has no physical sensor.</summary>
    public bool IsVirtual { get; init; }

    /// <summary>Activation count before firing for Counter-type contacts.</summary>
    public int? CounterThreshold { get; init; }

    /// <summary>Milliseconds to delay action execution after trigger for time-delayed contacts.</summary>
    public int? DelayMs { get; init; }

    /// <summary>Train filter for selective contacts.</summary>
    public string? TrainFilter { get; init; }

    /// <summary>Actions to execute when this contact fires.</summary>
    public List<ContactActionDef> Actions { get; init; } = new();
}

/// <summary>
/// Defines a single action that a contact should execute when triggered.
/// </summary>
public class ContactActionDef
{
    /// <summary>The type of action to perform.</summary>
    public ContactActionType ActionType { get; init; }

    /// <summary>Locomotive function number (for activation/deactivation actions).</summary>
    public int? FunctionNumber { get; init; }

    /// <summary>Target speed for speed change actions.</summary>
    public int? TargetSpeed { get; init; }

    /// <summary>Sound file or index for sound playback actions.</summary>
    public string? SoundId { get; init; }

    /// <summary>Variable name for variable modification actions.</summary>
    public string? VariableName { get; init; }

    /// <summary>Variable value for variable modification actions.</summary>
    public object? VariableValue { get; init; }

    /// <summary>Route ID for route set actions.</summary>
    public string? RouteId { get; init; }

    /// <summary>Signal ID for signal aspect actions.</summary>
    public string? SignalId { get; init; }

    /// <summary>Signal aspect for signal aspect actions.</summary>
    public string? SignalAspect { get; init; }

    /// <summary>DCC address for DCC function actions.</summary>
    public int? DccAddress { get; init; }

    /// <summary>DCC value for DCC function actions.</summary>
    public int? DccValue { get; init; }

    /// <summary>Custom action key for external integrations.</summary>
    public string? CustomAction { get; init; }

    /// <summary>Sub-delay in milliseconds before executing this action.</summary>
    public int? DelayMs { get; init; }
}

/// <summary>
/// Request model for registering a flagman on a block or block sequence.
/// </summary>
public class FlagmanRegistrationRequest
{
    /// <summary>Friendly name for the flagman.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The entry block ID for this flagman's jurisdiction.</summary>
    public string EntryBlockId { get; init; } = string.Empty;

    /// <summary>The exit block ID for this flagman's jurisdiction.</summary>
    public string ExitBlockId { get; init; } = string.Empty;

    /// <summary>
    /// Additional blocks protected by this flagman (beyond entry and exit).
    /// </summary>
    public List<string> ProtectedBlockIds { get; init; } = new();

    /// <summary>Timeout in seconds before the flagman auto-clears.</summary>
    public int? TimeoutSeconds { get; init; }

    /// <summary>Allow same-direction trains to follow without waiting.</summary>
    public bool AllowSameDirection { get; init; }
}

// ─── Result Models ─────────────────────────────────────────────────────────

/// <summary>
/// Result of a contact trigger.
/// </summary>
public class ContactTriggerResult
{
    /// <summary>Contact that fired.</summary>
    public Guid ContactId { get; init; }

    /// <summary>Name of the contact.</summary>
    public string ContactName { get; init; } = string.Empty;

    /// <summary>Type of the contact.</summary>
    public ContactType ContactType { get; init; }

    /// <summary>Train ID that triggered the contact.</summary>
    public Guid TrainId { get; init; }

    /// <summary>Block ID where the contact is located.</summary>
    public string BlockId { get; init; } = string.Empty;

    /// <summary>The action that was executed.</summary>
    public ContactActionType ActionExecuted { get; init; }

    /// <summary>Human-readable description of what the action did.</summary>
    public string? ActionDescription { get; init; }

    /// <summary>UTC timestamp of the trigger.</summary>
    public DateTime TriggeredAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>True if the contact completed successfully.</summary>
    public bool Success { get; init; }

    /// <summary>Constructor for contact trigger result.</summary>
    public ContactTriggerResult() { }
}
