namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents the current runtime state of a contact for monitoring.
/// </summary>
public class ContactRuntimeState
{
    /// <summary>Contact ID.</summary>
    public Guid ContactId { get; init; }

    /// <summary>Block ID where this contact is located.</summary>
    public string BlockId { get; init; } = string.Empty;

    /// <summary>Contact type / classification.</summary>
    public ContactType Type { get; init; }

    /// <summary>Position within the block (0.0 to 1.0).</summary>
    public float Position { get; init; }

    /// <summary>Is the contact currently active (being occupied by a train)?</summary>
    public bool IsActive { get; init; }

    /// <summary>Train ID currently on this contact, if any.</summary>
    public Guid? ActivatedByTrainId { get; init; }

    /// <summary>UTC time when the contact was last activated.</summary>
    public DateTime? LastActivatedUtc { get; init; }

    /// <summary>Total activation count (for Counter-type contacts).</summary>
    public int ActivationCount { get; init; }

    /// <summary>Current counter value for Counter-type contacts.</summary>
    public int CounterValue { get; init; }

    /// <summary>Constructor for runtime state.</summary>
    public ContactRuntimeState() { }
}

/// <summary>
/// Represents the current runtime state of a flagman for monitoring.
/// </summary>
public class FlagmanRuntimeState
{
    /// <summary>Flagman ID.</summary>
    public Guid FlagmanId { get; init; }

    /// <summary>Friendly name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Current flagman status.</summary>
    public FlagmanStatus Status { get; init; }

    /// <summary>Train ID owning this segment (if occupied).</summary>
    public Guid? OccupyingTrainId { get; init; }

    /// <summary>Name of the occupying train (if any).</summary>
    public string? OccupyingTrainName { get; init; }

    /// <summary>UTC time when the current flagman was set. Null if not occupied.</summary>
    public DateTime? OccupiedSinceUtc { get; init; }

    /// <summary>Timeout remaining in seconds.</summary>
    public int? TimeoutSecondsRemaining { get; init; }

    /// <summary>Number of trains waiting for this flagman to clear.</summary>
    public int TrainsWaiting { get; init; }
}
