using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Raised when a hardware connection transitions to a new state.
/// </summary>
public class HardwareConnectionStateChangedArgs : EventArgs
{
    /// <summary>Adapter that fired the event.</summary>
    public required string AdapterName { get; init; }

    /// <summary>The state the connection just transitioned to.</summary>
    public required HardwareConnectionState NewState { get; init; }

    /// <summary>Optional human-readable reason for the transition.</summary>
    public string? Reason { get; init; }
}
