using System.Collections.Generic;

namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// Describes how to reach a hardware service process.
/// Passed to <see cref="Services.Hardware.IHardwareManager.ConnectAsync"/>.
/// </summary>
public sealed record ConnectionParameters(
    HardwareConnectionType   ConnectionType,
    string?                  Host     = null,
    int                      Port     = 0,
    int                      BaudRate = 115_200,
    string?                  Protocol = null,
    IReadOnlyDictionary<string, string>? Options = null)
{
    /// <summary>
    /// Convenience factory for connecting to JMRI via its JSON-over-HTTP server.
    /// </summary>
    /// <param name="host">JMRI server hostname or IP.</param>
    /// <param name="port">JMRI JSON server port (default 12080).</param>
    public static ConnectionParameters JmriJson(string host, int port = 12080)
        => new(HardwareConnectionType.JmriServer, host, port, Protocol: "json");

    /// <summary>
    /// Convenience factory for connecting to a serial-attached DCC-EX Command Station.
    /// </summary>
    /// <param name="portName">Serial port name (e.g. "COM3", "/dev/ttyACM0").</param>
    /// <param name="baudRate">Baud rate (default 115200).</param>
    public static ConnectionParameters DccExSerial(string portName, int baudRate = 115_200)
        => new(HardwareConnectionType.Usb, portName, BaudRate: baudRate, Protocol: "dcc++");

    /// <summary>
    /// Convenience factory for connecting to a remote layout via SignalR Hub URL.
    /// </summary>
    public static ConnectionParameters Remote(string hubUrl)
        => new(HardwareConnectionType.RemoteLayout, hubUrl, Protocol: "signalr");

    /// <summary>
    /// Returns the value of the named extra option, or <c>null</c> if absent.
    /// </summary>
    public string? GetOption(string key)
        => Options?.TryGetValue(key, out var v) == true ? v : null;
}
