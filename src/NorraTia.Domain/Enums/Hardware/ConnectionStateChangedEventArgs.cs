using System;

namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// Event arguments for <see cref="Services.Hardware.IHardwareConnection.ConnectionStateChanged"/>.
/// Provides the previous and new connection state, plus an optional error message
/// when transitioning to <see cref="ConnectionState.Faulted"/>.
/// </summary>
public sealed class ConnectionStateChangedEventArgs : EventArgs
{
    /// <summary>The connection state before the transition.</summary>
    public ConnectionState PreviousState { get; init; }

    /// <summary>The connection state after the transition.</summary>
    public ConnectionState NewState { get; init; }

    /// <summary>
    /// Optional human-readable error detail. Populated when
    /// <see cref="NewState"/> is <see cref="ConnectionState.Faulted"/>.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
