/*
 * Holds stored forms of contacts and flagmen with the same settings as their registration
 * requests, plus an Id. All properties are init-only, so values are fixed once the object
 * initializer ends.
 */
namespace NorraTia.Application.Interfaces;

// ─── Contact and Flagman Definitions ───────────────────────────────────────

/// <summary>
/// Contact definition.
/// </summary>
public class ContactDefinition
{
    /// <summary>
    /// A new Guid is made for each instance unless the initializer supplies one, so two definitions
    /// built from the same request get different ids.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string BlockId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ContactType Type { get; init; }
    public float Position { get; init; }
    public ContactDirection Direction { get; init; }
    public int? TargetSpeed { get; init; }
    public int? DccAddress { get; init; }
    public bool IsVirtual { get; init; }
    public int? CounterThreshold { get; init; }
    public int? DelayMs { get; init; }
    public string? TrainFilter { get; init; }
    /// <summary>
    /// Init-only stops the list reference from being replaced, but items can still be added or
    /// removed.
    /// </summary>
    public List<ContactActionDef> Actions { get; init; } = new();
}

/// <summary>
/// Flagman definition.
/// </summary>
public class FlagmanDefinition
{
    /// <summary>
    /// Generated per instance the same way as ContactDefinition.Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string EntryBlockId { get; init; } = string.Empty;
    public string ExitBlockId { get; init; } = string.Empty;
    public List<string> ProtectedBlockIds { get; init; } = new();
    public int? TimeoutSeconds { get; init; }
    public bool AllowSameDirection { get; init; }
}
