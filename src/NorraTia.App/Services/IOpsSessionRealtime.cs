/*
 * ConnectAsync joins a session at an authority level; after that, turnout, throttle, function and
 * emergency-stop commands go out, while data comes back through events. StateChanged reports
 * connection state, ActivityReceived carries session activity and StateReceived carries layout
 * state, which LayoutState also exposes as a nullable value. LeaveAsync ends participation, and
 * the interface is IAsyncDisposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Services;

/// <summary>Live connection to a joined operations session (activity, layout state, controls).</summary>
public interface IOpsSessionRealtime : IAsyncDisposable
{
    OpsConnectionState State { get; }

    event EventHandler<OpsConnectionState>? StateChanged;

    event EventHandler<OpsSessionActivity>? ActivityReceived;

    event EventHandler<OpsLayoutState>? StateReceived;

    OpsLayoutState? LayoutState { get; }

    Task ConnectAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default);

    Task LeaveAsync(CancellationToken cancellationToken = default);

    Task ThrowTurnoutAsync(Guid turnoutNodeId, TurnoutPosition position, CancellationToken cancellationToken = default);

    Task SetThrottleAsync(Guid trainId, int speed, Direction direction, CancellationToken cancellationToken = default);

    Task SetFunctionAsync(Guid trainId, int functionNumber, bool isOn, CancellationToken cancellationToken = default);

    /// <summary>
    /// trainId is nullable, so a stop can be issued without naming a train.
    /// </summary>
    Task EmergencyStopAsync(Guid? trainId, CancellationToken cancellationToken = default);

    Task RequestStateAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Connection lifecycle values reported by State and StateChanged.
/// </summary>
public enum OpsConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    /// <summary>No server session: the workstation drives its own layout.</summary>
    Local
}
