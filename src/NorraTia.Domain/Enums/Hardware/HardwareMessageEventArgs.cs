using System;

namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// Base event arguments for <see cref="Services.Hardware.IHardwareConnection.MessageReceived"/>.
/// Derived hardware managers may override or extend this type.
/// </summary>
public sealed class HardwareMessageEventArgs : EventArgs
{
    /// <summary>
    /// Identifier for the source device (serial port name, JMRI host, hub URL, etc.).
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// The raw message string received from the hardware component before any parsing.
    /// </summary>
    public string RawMessage { get; init; } = string.Empty;

    /// <summary>UTC timestamp when the message was received by the service layer.</summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Implementation-defined message category (e.g. "Speed", "Turnout", "Error", "JmriEvent").
    /// Empty when the type cannot be determined at the received-frame stage.
    /// </summary>
    public string MessageType { get; init; } = string.Empty;
}
