/*
 * Both monitoring methods return an already completed task without doing any work, so
 * CommandDetected fires only when a derived class calls OnCommandDetected.
 */
using NorraTia.Application.Services.RailCommand;

namespace NorraTia.Infrastructure.Services.RailCommand;

// Purpose: NorraTia.Infrastructure service integrating with Hardware Bus Monitor.
public class HardwareBusMonitor : IHardwareBusMonitor
{
    public event EventHandler<HardwareCommandDetectedArgs>? CommandDetected;

    public Task StartMonitoringAsync(CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    public Task StopMonitoringAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the delegate through the null-conditional call, so a handler that unsubscribes at the
    /// same time cannot cause a null reference.
    /// </summary>
    protected virtual void OnCommandDetected(HardwareCommandDetectedArgs args) => CommandDetected?.Invoke(this, args);
}
