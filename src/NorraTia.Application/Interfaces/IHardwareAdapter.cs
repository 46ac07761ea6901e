/*
 * Abstracts a hardware connection that can be connected, sent operations commands and
 * disconnected, reporting incoming hardware events and connection state changes through two
 * events, with asynchronous disposal.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;

namespace NorraTia.Application.Interfaces;

public interface IHardwareAdapter : IAsyncDisposable
{
    HardwareConnectionState ConnectionState { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task SendCommandAsync(OperationsCommand command, CancellationToken cancellationToken = default);

    event EventHandler<HardwareEventArgs> EventReceived;
    event EventHandler<HardwareConnectionStateChangedArgs> ConnectionStateChanged;
}
