using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// The digital twin's hardware: no layout is driven; a turnout or a fleet-wide emergency stop is
/// carried out at once and reported back through <see cref="EventReceived"/>, as real hardware
/// feedback would be. Being software, it is always connected and never raises
/// <see cref="ConnectionStateChanged"/>.
/// </summary>
public sealed class SimulatorAdapter : IHardwareAdapter, IAsyncDisposable
{
    public HardwareConnectionState ConnectionState => HardwareConnectionState.Connected;

    public event EventHandler<HardwareEventArgs>? EventReceived;
    public event EventHandler<HardwareConnectionStateChangedArgs>? ConnectionStateChanged
    {
        add { }
        remove { }
    }

    public Task ConnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SendCommandAsync(OperationsCommand command, CancellationToken cancellationToken = default)
    {
        switch (command)
        {
            case TurnoutCommand turnout:
                EventReceived?.Invoke(this, new HardwareEventArgs(
                    OperationsEventType.TurnoutThrown,
                    turnout.TurnoutNodeId,
                    JsonSerializer.Serialize(new { position = turnout.Position.ToString() })));
                break;
            case ThrottleCommand { IsEmergencyStop: true, TrainId: null }:
                EventReceived?.Invoke(this, new HardwareEventArgs(OperationsEventType.EmergencyStop, null, "{}"));
                break;
        }

        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
