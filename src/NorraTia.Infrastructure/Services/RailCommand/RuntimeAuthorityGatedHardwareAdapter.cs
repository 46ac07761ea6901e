using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// The <see cref="IHardwareAdapter"/> that gates each outbound command on the
/// <see cref="RuntimeAuthorityOutcome"/> resolved by <see cref="IRuntimeAuthorityResolver"/>
/// for the layout the <see cref="IOperationsEngine"/> is currently running:
///
/// <list type="bullet">
/// <item><description>No active layout yet → no-op adapter (nothing is driven).</description></item>
/// <item><description><c>DigitalTwinLive</c> → <see cref="SimulatorAdapter"/>.</description></item>
/// <item><description><c>PhysicalLayerPlugin</c>, <c>Unavailable</c> and any other outcome →
/// no-op adapter (fail closed, never throws).</description></item>
/// <item><description>Fleet-wide emergency stop (<see cref="ThrottleCommand"/> with
/// <c>TrainId == null</c>): under <c>DigitalTwinLive</c> the stop goes to the simulator; otherwise
/// it is sent to UE5 through <see cref="ISidecarCommandClient"/>. A stop that UE5 does not confirm is
/// reported honestly: a critical log, an <see cref="EventReceived"/> alarm and a session-group
/// broadcast.</description></item>
/// </list>
/// </summary>
public sealed class RuntimeAuthorityGatedHardwareAdapter : IHardwareAdapter, IAsyncDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IServiceProvider _rootProvider;
    private readonly SimulatorAdapter _simulator;
    private readonly NullAdapter _nullAdapter;
    private readonly ISidecarCommandClient _sidecarCommandClient;
    private readonly ILogger<RuntimeAuthorityGatedHardwareAdapter> _logger;
    private readonly IOpsSessionBroadcastService? _broadcastService;

    /// <inheritdoc />
    public HardwareConnectionState ConnectionState => _simulator.ConnectionState;

    public event EventHandler<HardwareEventArgs>? EventReceived;
    public event EventHandler<HardwareConnectionStateChangedArgs>? ConnectionStateChanged;

    /// <summary>
    /// <paramref name="broadcastService"/> is the optional session-group fan-out; when set, an
    /// unconfirmed E-stop is also published to the session group.
    /// </summary>
    public RuntimeAuthorityGatedHardwareAdapter(
        IServiceScopeFactory scopeFactory,
        IServiceProvider rootProvider,
        SimulatorAdapter simulator,
        NullAdapter nullAdapter,
        ISidecarCommandClient sidecarCommandClient,
        ILogger<RuntimeAuthorityGatedHardwareAdapter> logger,
        IOpsSessionBroadcastService? broadcastService = null)
    {
        _scopeFactory = scopeFactory;
        _rootProvider = rootProvider;
        _simulator = simulator;
        _nullAdapter = nullAdapter;
        _sidecarCommandClient = sidecarCommandClient;
        _logger = logger;
        _broadcastService = broadcastService;

        // Pass the inner adapter's events through unchanged.
        _simulator.EventReceived += (_, args) => EventReceived?.Invoke(this, args);
        _simulator.ConnectionStateChanged += (_, args) => ConnectionStateChanged?.Invoke(this, args);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _simulator.ConnectAsync(cancellationToken);
        await _nullAdapter.ConnectAsync(cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _simulator.DisconnectAsync(cancellationToken);
        await _nullAdapter.DisconnectAsync(cancellationToken);
    }

    public async Task SendCommandAsync(OperationsCommand command, CancellationToken cancellationToken = default)
    {
        // Authority is keyed on the engine's current layout/org.
        var engineState = _rootProvider.GetService<IOperationsEngine>()?.CurrentState;
        var layoutId = engineState?.LayoutId ?? Guid.Empty;
        var organizationId = engineState?.OrganizationId ?? Guid.Empty;
        var sessionId = engineState?.SessionId ?? Guid.Empty;

        if (layoutId == Guid.Empty)
        {
            // No engine state yet — fail closed: there is nothing to physically drive.
            _logger.LogDebug(
                "[GatedHardwareAdapter] No active layout on the engine yet — routing {Command} to the no-op adapter (fail-safe, no hardware drive).",
                command.GetType().Name);
            await _nullAdapter.SendCommandAsync(command, cancellationToken);
            return;
        }

        // Authority resolution always runs inside a scoped provider.
        RuntimeAuthorityOutcome outcome;
        try
        {
            outcome = await ResolveAuthorityAsync(layoutId, organizationId, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Resolution failure fails closed to Unavailable.
            _logger.LogError(ex, "[GatedHardwareAdapter] Authority resolution failed for layout {LayoutId} — treating as Unavailable (fail-closed).", layoutId);
            outcome = RuntimeAuthorityOutcome.Unavailable;
        }

        // Fleet-wide E-stop: the simulator stops it when the digital twin is live; otherwise UE5 is
        // asked to stop the fleet, fire-and-forget, and an unconfirmed stop is reported honestly.
        if (IsEmergencyStopAll(command))
        {
            switch (outcome)
            {
                case RuntimeAuthorityOutcome.DigitalTwinLive:
                    await _simulator.SendCommandAsync(command, cancellationToken);
                    return;
                default:
                    break;
            }
            _pendingEmergencyStopActuation = ActuateEmergencyStopAllAsync(layoutId, sessionId, outcome);
            return;
        }

        switch (outcome)
        {
            case RuntimeAuthorityOutcome.DigitalTwinLive:
                await _simulator.SendCommandAsync(command, cancellationToken);
                return;

            case RuntimeAuthorityOutcome.PhysicalLayerPlugin:
                // No phantom throw: the plugin owns the hardware, never touch _simulator.SendCommandAsync.
                _logger.LogDebug(
                    "[GatedHardwareAdapter] Layout {LayoutId} is Physical (UE5 owns hardware) — {Command} routed to the no-op adapter (no phantom throw).",
                    layoutId,
                    command.GetType().Name);
                await _nullAdapter.SendCommandAsync(command, cancellationToken);
                return;

            default:
                // Fail-closed default for every other outcome.
                _logger.LogDebug(
                    "[GatedHardwareAdapter] Layout {LayoutId} authority Unavailable — {Command} routed to the no-op adapter (fail-closed, no hardware drive).",
                    layoutId,
                    command.GetType().Name);
                await _nullAdapter.SendCommandAsync(command, cancellationToken);
                return;
        }
    }

    /// <summary>
    /// The E-stop contract is the FLEET-WIDE form only (<c>TrainId == null</c>); a per-train stop
    /// is not the hardware-global safety event this arm carries.
    /// </summary>
    private static bool IsEmergencyStopAll(OperationsCommand command) =>
        command is ThrottleCommand { IsEmergencyStop: true, TrainId: null };

    // The most recently issued E-stop actuation.
    private volatile Task _pendingEmergencyStopActuation = Task.CompletedTask;

    /// <summary>
    /// Awaits the most recently started E-stop actuation.
    /// </summary>
    internal Task WaitForPendingEmergencyStopAsync() =>
        _pendingEmergencyStopActuation;

    /// <summary>
    /// Asks UE5 to stop the fleet. A confirmed ack is logged and nothing more. A non-confirmed ack is
    /// reported honestly via the critical log, the EventReceived alarm and the session-group broadcast.
    /// </summary>
    private async Task ActuateEmergencyStopAllAsync(
        Guid layoutId,
        Guid sessionId,
        RuntimeAuthorityOutcome outcome)
    {
        Ue5CommandAck ack;
        try
        {
            ack = await _sidecarCommandClient.SendEmergencyStopAllAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An exception must never escape this detached fire-and-forget task unobserved.
            ack = Ue5CommandAck.NotAccepted($"transport_exception:{ex.GetType().Name}");
        }

        if (ack.Accepted)
        {
            _logger.LogWarning(
                "[GatedHardwareAdapter] EMERGENCY STOP-ALL confirmed reached UE5 on layout {LayoutId} (authority {Authority}).",
                layoutId,
                outcome);
            return;
        }

        var reason = string.IsNullOrWhiteSpace(ack.Reason) ? "no acknowledgement" : ack.Reason;
        _logger.LogCritical(
            "[GatedHardwareAdapter] EMERGENCY STOP-ALL could NOT be confirmed at UE5 on layout {LayoutId} (authority {Authority}, reason: {Reason}). The local stop completed but the PHYSICAL hardware may NOT have stopped — operator alerted to cut track power manually.",
            layoutId,
            outcome,
            reason);

        var alarm = HardwareAlarm.EstopNotConfirmed(reason);

        try
        {
            EventReceived?.Invoke(this, alarm.ToEventArgs());
        }
        catch (Exception ex)
        {
            // subscriber fault must not skip the session-group broadcast below
            _logger.LogError(ex, "[GatedHardwareAdapter] An EventReceived subscriber threw while handling the E-stop honest-failure alarm; continuing to the session-group broadcast (the critical log already fired).");
        }

        // The fleet-wide E-stop is a SAFETY event the whole session group must see.
        if (_broadcastService is not null && sessionId != Guid.Empty)
        {
            try
            {
                await _broadcastService.BroadcastHardwareAlarmAsync(
                    sessionId: sessionId,
                    severity: alarm.Severity,
                    code: alarm.Code,
                    message: alarm.Message).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[GatedHardwareAdapter] Failed to broadcast the E-stop honest-failure alarm to session {SessionId} (the EventReceived alarm + critical log already fired).", sessionId);
            }
        }
    }

    /// <summary>
    /// Resolve the authoritative outcome for the layout.
    /// </summary>
    private async Task<RuntimeAuthorityOutcome> ResolveAuthorityAsync(
        Guid layoutId, Guid organizationId, CancellationToken cancellationToken)
    {
        if (organizationId == Guid.Empty)
        {
            // No organization resolved → cannot scope the tenant-filtered queries → fail closed.
            return RuntimeAuthorityOutcome.Unavailable;
        }

        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;

        // The scoped context must carry the engine's organization for the resolver's tenant-scoped reads.
        provider.GetService<ITenantService>()?.SetCurrentTenant(organizationId);

        var resolver = provider.GetRequiredService<IRuntimeAuthorityResolver>();
        var result = await resolver.ResolveAsync(layoutId, cancellationToken);
        return result.Outcome;
    }

    public async ValueTask DisposeAsync()
    {
        await _simulator.DisposeAsync();
        await _nullAdapter.DisposeAsync();
    }
}
