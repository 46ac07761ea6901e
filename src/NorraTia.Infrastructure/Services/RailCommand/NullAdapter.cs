/*
 * A hardware adapter that does nothing. It always reports the Connected state. Connect,
 * disconnect, send and dispose complete at once, and commands are dropped. Neither event is ever
 * raised.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class NullAdapter : IHardwareAdapter, IAsyncDisposable
{
    public HardwareConnectionState ConnectionState => HardwareConnectionState.Connected;
    public event EventHandler<HardwareEventArgs>? EventReceived;
    public event EventHandler<HardwareConnectionStateChangedArgs>? ConnectionStateChanged;

    public Task ConnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SendCommandAsync(OperationsCommand command, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Only reads the two event fields. Nothing in this class invokes them.
    /// </summary>
    private void SuppressEventWarning()
    {
        _ = EventReceived;
        _ = ConnectionStateChanged;
    }
}
