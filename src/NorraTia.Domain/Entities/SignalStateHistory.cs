using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Records every signal aspect transition during a spotting session.
/// Provides a complete audit trail of signal state changes, including manual overrides.
/// </summary>
public class SignalStateHistory : BaseEntity
{
    /// <summary>
    /// The spotting session this state change belongs to
    /// </summary>
    public Guid SessionId { get; private set; }

    /// <summary>
    /// The signal that changed state
    /// </summary>
    public Guid SignalId { get; private set; }

    /// <summary>
    /// The aspect code before the change (e.g., "clear"). Null for the initial state.
    /// </summary>
    public string? PreviousAspectCode { get; private set; }

    /// <summary>
    /// The aspect code after the change.
    /// Ex: <c>clear</c>
    /// </summary>
    public string NewAspectCode { get; private set; } = string.Empty;

    /// <summary>
    /// Why the change occurred (e.g., "Next signal clear", "Train detected", "Manual override")
    /// </summary>
    public string ChangeReason { get; private set; } = string.Empty;

    /// <summary>
    /// User who made the change (for manual overrides). Null for automatic transitions.
    /// </summary>
    public Guid? ChangedByUserId { get; private set; }

    /// <summary>
    /// True if this change was made by a user via manual override
    /// </summary>
    public bool IsManualOverride { get; private set; }

    /// <summary>
    /// When the state change occurred
    /// </summary>
    public DateTime Timestamp { get; private set; }

    // EF Core constructor
    private SignalStateHistory() : base() { }

    /// <summary>
    /// Factory method to record a signal state change.
    /// </summary>
    public static SignalStateHistory Record(
        Guid sessionId,
        Guid signalId,
        string? previousAspectCode,
        string newAspectCode,
        string changeReason,
        Guid? changedByUserId = null,
        bool isManualOverride = false)
    {
        // ChangeReason is not validated and may be null or blank; only the IDs and the new code
        // are required.
        if (sessionId == Guid.Empty)
            throw new ArgumentException("Session ID is required", nameof(sessionId));
        if (signalId == Guid.Empty)
            throw new ArgumentException("Signal ID is required", nameof(signalId));
        if (string.IsNullOrWhiteSpace(newAspectCode))
            throw new ArgumentException("New aspect code is required", nameof(newAspectCode));

        // Timestamp is always the clock at recording time, so a transition cannot be backdated.
        // PreviousAspectCode is not compared with NewAspectCode, so no-op transitions are recorded
        // too.
        return new SignalStateHistory
        {
            SessionId = sessionId,
            SignalId = signalId,
            PreviousAspectCode = previousAspectCode,
            NewAspectCode = newAspectCode,
            ChangeReason = changeReason,
            ChangedByUserId = changedByUserId,
            IsManualOverride = isManualOverride,
            Timestamp = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }
}
