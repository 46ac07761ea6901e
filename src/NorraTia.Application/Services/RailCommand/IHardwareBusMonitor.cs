namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Watches physical command-bus traffic and surfaces detected commands per DCC address.
/// </summary>
public interface IHardwareBusMonitor
{
    /// <summary>
    /// Raised for each command seen on the physical bus, keyed by DCC address.
    /// </summary>
    event EventHandler<HardwareCommandDetectedArgs>? CommandDetected;
    Task StartMonitoringAsync(CancellationToken ct);
    /// <summary>
    /// Takes no cancellation token, so stopping cannot be cancelled.
    /// </summary>
    Task StopMonitoringAsync();
}
