using Avalonia.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The desktop's <see cref="IOpsSessionRealtime"/>: a SignalR client to the operations hub
/// (the cloud backend) plus the operator verbs that invoke it — joining a shared table,
/// throwing a turnout, driving a train and emergency-stopping travel over the same wire.
///
/// No cloud configured (<see cref="BackendClient.BaseUrl"/> empty) ⇒ <see cref="ConnectAsync"/>
/// reports <see cref="OpsConnectionState.Local"/> and does nothing: the workstation drives its own
/// local services. Hub events are marshalled onto the UI thread so callers can databind directly.
/// </summary>
internal sealed class DesktopOpsSessionRealtime : IOpsSessionRealtime, IAsyncDisposable
{
    /// <summary>The highest operator function number accepted (F0..F28); an over-range
    /// command is refused at the seam rather than shipped to UE5.</summary>
    private const int MaxOperatorFunction = 28;

    private const string FunctionNotActuatedMessage =
        "FUNCTION NOT ACTUATED AT HARDWARE — the locomotive did not respond.";

    private const string ThrottleNotActuatedMessage =
        "THROTTLE NOT ACTUATED AT HARDWARE — the locomotive did not respond.";

    /// <summary>Bounded operator message when the local UE5 sidecar did NOT acknowledge the
    /// e-stop-all — never a raw backend/sidecar error on the operator surface. The physical
    /// layout may not have stopped, so this names the ground truth + the manual cut-power
    /// fallback instead of a false "stopped" assurance.</summary>
    private const string EstopNotConfirmedMessage =
        "E-STOP NOT CONFIRMED AT HARDWARE — verify the layout stopped; cut track power manually if unsure.";

    private readonly BackendClient _backend;
    private readonly ISidecarCommandClient _sidecar;
    private readonly IServiceScopeFactory _scopeFactory;
    // The single-current-layout seam — used to resolve the current layout's runtime mode.
    private readonly ICurrentLayoutContext _layoutContext;
    // The in-process tray alert sink. A local actuation failure is a SAFETY-CRITICAL condition:
    // the operator must learn the physical layout may NOT have responded, not only via the
    // activity log, so a Critical TrayNotification is published.
    private readonly IDesktopAlertSink _alertSink;
    private readonly ILogger<DesktopOpsSessionRealtime> _logger;
    private HubConnection? _connection;
    private Guid _sessionId;
    // The in-flight local e-stop-all actuation Task. Tests await this via the `internal`
    // WaitForPendingEmergencyStopAsync() seam so they can deterministically await the
    // fire-and-forget SendEStopAll detached off the UI thread.
    private volatile Task _pendingEmergencyStopActuation = Task.CompletedTask;

    // The in-flight desktop-direct function actuation. Tests await this via the `internal`
    // WaitForPendingSetFunctionAsync() seam so they can deterministically await the fire-and-forget
    // desktop-direct SendFunction actuation detached off the UI thread.
    private volatile Task _pendingSetFunctionActuation = Task.CompletedTask;

    // The in-flight desktop-direct throttle actuation. Tests await this via the `internal`
    // WaitForPendingSetThrottleAsync() seam so they can deterministically await the fire-and-forget
    // desktop-direct SendThrottle actuation detached off the UI thread.
    private volatile Task _pendingSetThrottleActuation = Task.CompletedTask;

    /// <summary>The UE5 wire ceiling for a speed step: the locomotive byte is <c>0..128</c>
    /// (<c>0</c> commands stop, <c>128</c> the highest step). A larger operator speed is clamped
    /// to this value rather than letting UE5 reject it.</summary>
    private const int MaxUe5SpeedStep = 128;

    /// <summary>The live operations state — the current authoritative layout snapshot, or empty before the first.</summary>
    public OpsLayoutState LayoutState { get; private set; } = OpsLayoutState.Empty;

    public DesktopOpsSessionRealtime(BackendClient backend, ISidecarCommandClient sidecar,
        IServiceScopeFactory scopeFactory, ICurrentLayoutContext layoutContext,
        IDesktopAlertSink alertSink, ILogger<DesktopOpsSessionRealtime> logger)
    {
        _backend = backend;
        _sidecar = sidecar;
        _scopeFactory = scopeFactory;
        _layoutContext = layoutContext;
        _alertSink = alertSink;
        _logger = logger;
    }

    public OpsConnectionState State { get; private set; }
    public event EventHandler<OpsConnectionState>? StateChanged;
    public event EventHandler<OpsSessionActivity>? ActivityReceived;
    public event EventHandler<OpsLayoutState>? StateReceived;

    public async Task ConnectAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default)
    {
        // A whitespace-only URL counts as no cloud. Any existing connection is left untouched on
        // this path.
        if (string.IsNullOrWhiteSpace(_backend.BaseUrl))
        {
            // Single-station / air-gapped: no cloud to sync with — the workstation drives its own services.
            SetState(OpsConnectionState.Local);
            Emit("Local", "Operating locally — cloud multiplayer is offline (this is normal for a single-station / air-gapped layout).");
            return;
        }

        // Any earlier connection is torn down first, so its handlers can no longer raise events
        // for the old session once the new one starts. This also resets LayoutState to empty
        // before the first snapshot of the new session arrives.
        await TearDownAsync().ConfigureAwait(false);
        // The session id is stored before the connection starts because the Reconnected handler
        // reads this field, not the parameter, when it rejoins.
        _sessionId = sessionId;

        // Reuse the token already held by BackendClient rather than inventing a second token store.
        var connection = new HubConnectionBuilder()
            .WithUrl(_backend.BaseUrl + "/hubs/operations", options =>
                options.AccessTokenProvider = () => _backend.GetValidAccessTokenAsync())
            .WithAutomaticReconnect()
            .Build();

        // Automatic reconnect raises this while retrying. Commands sent in this state are dropped
        // silently by InvokeIfConnected because the state is not Connected.
        connection.Reconnecting += _ =>
        {
            SetState(OpsConnectionState.Reconnecting);
            return Task.CompletedTask;
        };
        // On reconnect the hub treats this as a new connection, so membership in the session must
        // be re-established. The authority level captured at the original connect is reused.
        connection.Reconnected += async _ =>
        {
            SetState(OpsConnectionState.Connected);
            // Rejoin the session after a reconnect so this workstation keeps receiving the
            // shared layout's updates.
            try { await connection.InvokeAsync("JoinOpsSession", _sessionId, authority.ToString()).ConfigureAwait(false); }
            catch { /* best effort — the hub still recovers via the next join/snapshot */ }
        };
        // Closed fires only once automatic reconnect has given up or the connection was stopped.
        // The workstation then falls back to Local and keeps driving its own services.
        connection.Closed += _ =>
        {
            SetState(OpsConnectionState.Local);
            return Task.CompletedTask;
        };

        RegisterHandlers(connection);

        // The connection is published before StartAsync, so during Connecting InvokeIfConnected
        // sees a non-null connection but skips it until its state reports Connected.
        _connection = connection;
        SetState(OpsConnectionState.Connecting);
        try
        {
            await connection.StartAsync(cancellationToken).ConfigureAwait(false);
            await connection.InvokeAsync("JoinOpsSession", sessionId, authority.ToString(), cancellationToken).ConfigureAwait(false);
            SetState(OpsConnectionState.Connected);
            Emit("Joined", $"Connected to the operations session as {authority}.");
        }
        catch (Exception ex)
        {
            SetState(OpsConnectionState.Local);
            Emit("Error", "Couldn't connect to the operations session — " + ex.Message);
        }
    }

    public async Task LeaveAsync(CancellationToken cancellationToken = default)
    {
        // The leave is only attempted on a live connection, and its failure is ignored. Teardown
        // and the switch to Local always follow.
        if (_connection?.State == HubConnectionState.Connected)
        {
            try { await _connection.InvokeAsync("LeaveOpsSession", cancellationToken).ConfigureAwait(false); }
            catch { /* best effort */ }
        }
        await TearDownAsync().ConfigureAwait(false);
        SetState(OpsConnectionState.Local);
    }

    public async ValueTask DisposeAsync() => await TearDownAsync().ConfigureAwait(false);

    private void RegisterHandlers(HubConnection connection)
    {
        // A full authoritative state: rebuild the whole layout. This is what makes shared
        // trains / turnouts / signals visible on the desktop.
        connection.On<LayoutStateSnapshotDto>("LayoutStateSnapshot", dto =>
        {
            PublishState(MapSnapshot(dto));
            Emit("Snapshot", "Received the current layout state snapshot.");
        });

        // A single train's move: patch that one train in place.
        connection.On<Guid, Guid?, int, string, decimal?>("TrainPositionUpdated",
            (trainId, blockId, speed, direction, _) =>
                PublishState(WithTrain(LayoutState, trainId, blockId, speed, direction)));

        // Participant/op/clock/safety events keep the activity feed; the board itself is driven by
        // the snapshot + train-position pushes above.
        connection.On<object>("ParticipantJoined", _ => Emit("ParticipantJoined", "A participant joined the session."));
        connection.On<object>("ParticipantLeft", _ => Emit("ParticipantLeft", "A participant left the session."));
        connection.On<List<OperationsEventDto>>("OperationsEvents", _evt =>
        {
            Emit("Operations", "Operations events were applied.");
            // Ask for a fresh snapshot so the applied events are reflected on the board.
            _ = RequestStateAsync(default);
        });
        connection.On<object>("SafetyViolation", _ => Emit("SafetyViolation", "A safety violation was reported."));
        connection.On<object>("ClockTick", _ => Emit("Clock", "Operations clock advanced."));
        connection.On<object>("SafetyDenial", _ => Emit("SafetyDenial", "A command was denied by the safety kernel."));

        // Governed-hardware notifications: the desktop only informs.
        connection.On<int, DateTime>("EpisodeAdvanced", (n, _) => Emit("Episode", $"Episode advanced to #{n}."));
        connection.On<DateTime, int>("OfflineGracePeriodWarning", (_, days) => Emit("Grace", $"Offline grace: {days} day(s) remaining."));

        // Hardware adapter/transport breaks + alarms re-emitted to the operator.
        connection.On<string, string, DateTime>("HardwareConnectionLost", (adapter, reason, _) => Emit("Hardware", $"Hardware '{adapter}' connection lost: {reason}"));
        connection.On<string, DateTime>("HardwareConnectionRestored", (adapter, _) => Emit("Hardware", $"Hardware '{adapter}' connection restored."));
        connection.On<string, string, string, DateTime>("HardwareAlarm", (severity, _, message, _) => Emit("HardwareAlarm", $"{severity}: {message}"));

        connection.On<string>("OpsError", msg => Emit("Error", msg));
    }

    public Task ThrowTurnoutAsync(Guid turnoutNodeId, TurnoutPosition position, CancellationToken cancellationToken = default)
        => InvokeIfConnected("ThrowTurnout", cancellationToken, turnoutNodeId, position.ToString());

    // The operator throttle verb: desktop-direct local actuation plus the hub fan-out.
    //
    // (1) DESKTOP-DIRECT LOCAL ACTUATION — `Train.Id → virtual address` (IVirtualAddressCache →
    //     VirtualAddressBinding) → ISidecarCommandClient.SendThrottleAsync against the operator's
    //     own local UE5 sidecar. On an accepted submit the submission is logged; on any
    //     non-accepted the activity log carries the bounded "THROTTLE NOT ACTUATED" reason AND
    //     the operator tray alert fires.
    // (2) SIM-ONLY GATE — the CURRENT layout's runtime mode is resolved before dispatch; on a
    //     Virtual (SimOnly) layout the local actuation is skipped. When no mode resolver is
    //     wired, the fail-safe default is Physical.
    // (3) HUB FAN-OUT — sent whenever the operations hub is connected.
    //
    // A speed larger than UE5's 0..128 locomotive-byte ceiling is CLAMPED to MaxUe5SpeedStep
    // rather than rejected.
    public Task SetThrottleAsync(Guid trainId, int speed, Direction direction, CancellationToken cancellationToken = default)
    {
        // (1) Detached desktop-direct actuation; gated on (2) inside the task body.
        // Each actuation waits for the previous one, so speeds reach the sidecar in command order.
        _pendingSetThrottleActuation = ActuateAfterPriorThrottleAsync(_pendingSetThrottleActuation, trainId, speed, direction);

        // (3) Hub fan-out — never awaited against UE5 readback.
        return InvokeIfConnected("SetThrottle", cancellationToken, trainId, speed, direction.ToString());
    }

    /// <summary>Test seam (mirrors WaitForPendingEmergencyStopAsync()): awaits the most recently
    /// published desktop-direct throttle local-actuation Task, so a test can deterministically
    /// await the fire-and-forget SendThrottleAsync side effect detached off the UI thread.</summary>
    internal Task WaitForPendingSetThrottleAsync() => _pendingSetThrottleActuation;

    private async Task ActuateAfterPriorThrottleAsync(Task prior, Guid trainId, int speed, Direction direction)
    {
        try { await prior.ConfigureAwait(false); } catch { /* the prior actuation already reported its own failure */ }
        await ActuateDesktopDirectThrottleAsync(trainId, speed, direction).ConfigureAwait(false);
    }

    private async Task ActuateDesktopDirectThrottleAsync(Guid trainId, int speed, Direction direction)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();

            if (await IsSimOnlyLayoutAsync(scope.ServiceProvider).ConfigureAwait(false))
            {
                _logger.LogInformation(
                    "[DesktopOpsRealtime] SetThrottle speed {Speed} {Direction} for train {TrainId} on a Virtual (SimOnly) layout — sim plane only, not actuating the local sidecar.",
                    speed, direction, trainId);
                return;
            }

            var cache = scope.ServiceProvider.GetService<IVirtualAddressCache>();
            if (cache is null)
            {
                RaiseThrottleNotActuated(trainId, speed, direction,
                    "no virtual-address resolver wired");
                return;
            }

            // CancellationToken.None is used because the detached task must outlive the caller's
            // token. Otherwise a cancelled UI gesture would abort a hardware command after the hub
            // was already told.
            var binding = await cache.ResolveAsync(trainId, CancellationToken.None)
                .ConfigureAwait(false);
            if (binding is null)
            {
                RaiseThrottleNotActuated(trainId, speed, direction,
                    "no UE5 virtual address bound for this train (Train.Id\u2192vaddr join not resolvable on the board)");
                return;
            }

            // Map the operator speed onto UE5's 0..128 locomotive-byte range — CLAMP rather than
            // reject. Then Forward = non-reverse.
            var speedStep = Math.Clamp(speed, 0, MaxUe5SpeedStep);
            // Any direction that is not Reverse counts as forward on the wire.
            var forward = direction != Direction.Reverse;
            Ue5CommandAck ack;
            try
            {
                ack = await _sidecar.SendThrottleAsync(binding.VirtualAddress, speedStep, forward, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception tx)
            {
                // Defensive mapping — never a raw transport error on the operator path.
                ack = Ue5CommandAck.NotAccepted("transport_exception:" + tx.GetType().Name);
            }

            if (ack.Accepted)
            {
                // Submission accepted — logged only, not operator-visible chatter.
                _logger.LogInformation(
                    "[DesktopOpsRealtime] Throttle SUBMITTED to the local UE5 sidecar: vaddr {Vaddr} speed {Speed} forward {Forward} (enforcement flows async via the read seam).",
                    binding.VirtualAddress, speedStep, forward);
                return;
            }

            // A rejection with an empty or whitespace reason is reported as "no acknowledgement",
            // so the alert never ends with a blank reason.
            RaiseThrottleNotActuated(trainId, speed, direction,
                string.IsNullOrWhiteSpace(ack.Reason) ? "no acknowledgement" : ack.Reason!);
        }
        catch (Exception ex)
        {
            // Nothing on this background path propagates: a desktop-direct failure degrades,
            // never crashes.
            RaiseThrottleNotActuated(trainId, speed, direction, "unexpected_error:" + ex.GetType().Name);
        }
    }

    /// <summary>Centralises the NotActuated degradation so resolver-absent and every
    /// non-accepted submit produce the same bounded activity + critical log + tray alert.</summary>
    private void RaiseThrottleNotActuated(Guid trainId, int speed, Direction direction, string reason)
    {
        var message = $"{ThrottleNotActuatedMessage} (speed {speed} {direction}, reason: {reason})";

        _logger.LogCritical(
            "[DesktopOpsRealtime] SetThrottle speed {Speed} {Direction} for train {TrainId} could NOT be actuated at the local UE5 sidecar (reason: {Reason}) — operator alerted, never a silent success.",
            speed, direction, trainId, reason);

        // The activity line is emitted before the tray publish, so the alert is already recorded
        // even if the sink throws.
        Emit("Alert", message);

        try
        {
            _alertSink.Publish(new TrayNotification(TrayNotificationSeverity.Critical, message));
        }
        catch (Exception trayEx)
        {
            _logger.LogError(trayEx,
                "[DesktopOpsRealtime] Failed to publish the throttle tray alert (the activity + critical log already fired).");
        }
    }

    // The operator-function verb: desktop-direct local actuation plus the hub fan-out.
    //
    // (1) LOCAL FUNCTION COMMAND — operator-picked train → `Train.Id → virtual address`
    //     (IVirtualAddressCache → VirtualAddressBinding) → ISidecarCommandClient.SendFunctionAsync
    //     against the operator's own local UE5 sidecar. On an accepted submit the submission is
    //     logged; on any non-accepted the activity log carries the bounded
    //     "FUNCTION NOT ACTUATED" reason AND the operator tray alert fires.
    // (2) SIM-ONLY GATE — on a Virtual (SimOnly) layout the local actuation is skipped entirely.
    // (3) HUB FAN-OUT — sent whenever the operations hub is connected.
    public Task SetFunctionAsync(Guid trainId, int functionNumber, bool isOn, CancellationToken cancellationToken = default)
    {
        // Bounded F0..F28 range — refused at the seam rather than shipping an out-of-range byte
        // to the local sidecar. The activity log + tray alert name the refusal; nothing is sent
        // to the hub either.
        if (functionNumber < 0 || functionNumber > MaxOperatorFunction)
        {
            RaiseFunctionNotActuated(trainId, functionNumber,
                $"F{functionNumber} is out of the operator function range (0..{MaxOperatorFunction})");
            return Task.CompletedTask;
        }

        // The local actuation starts before the hub invocation, for the same reason as the
        // throttle. Its failure does not stop the hub fan-out.
        _pendingSetFunctionActuation = ActuateDesktopDirectFunctionAsync(trainId, functionNumber, isOn);
        return InvokeIfConnected("SetFunction", cancellationToken, trainId, functionNumber, isOn);
    }

    /// <summary>Test seam (mirrors WaitForPendingEmergencyStopAsync()): awaits the most recently
    /// published desktop-direct function local-actuation Task, so a test can deterministically
    /// await the fire-and-forget SendFunctionAsync side effect detached off the UI thread.
    /// Returns the already-completed Task on any path that refused the command before it
    /// detached.</summary>
    internal Task WaitForPendingSetFunctionAsync() => _pendingSetFunctionActuation;

    private async Task ActuateDesktopDirectFunctionAsync(Guid trainId, int functionNumber, bool isOn)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();

            if (await IsSimOnlyLayoutAsync(scope.ServiceProvider).ConfigureAwait(false))
            {
                _logger.LogInformation(
                    "[DesktopOpsRealtime] SetFunction F{Function}={On} for train {TrainId} on a Virtual (SimOnly) layout — sim plane only, not actuating the local sidecar.",
                    functionNumber, isOn, trainId);
                return;
            }

            var cache = scope.ServiceProvider.GetService<IVirtualAddressCache>();
            if (cache is null)
            {
                RaiseFunctionNotActuated(trainId, functionNumber,
                    "no virtual-address resolver wired");
                return;
            }

            var binding = await cache.ResolveAsync(trainId, CancellationToken.None)
                .ConfigureAwait(false);
            if (binding is null)
            {
                RaiseFunctionNotActuated(trainId, functionNumber,
                    "no UE5 virtual address bound for this train (Train.Id\u2192vaddr join not resolvable on the board)");
                return;
            }

            // Defensive transport mapping — never a raw transport error on the operator path.
            Ue5CommandAck ack;
            try
            {
                ack = await _sidecar.SendFunctionAsync(binding.VirtualAddress, functionNumber, isOn,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception tx)
            {
                ack = Ue5CommandAck.NotAccepted("transport_exception:" + tx.GetType().Name);
            }

            if (ack.Accepted)
            {
                // Submission accepted — logged only, not operator-visible chatter.
                _logger.LogInformation(
                    "[DesktopOpsRealtime] Function SUBMITTED to the local UE5 sidecar: vaddr {Vaddr} F{Function}={On} (enforcement flows async via the read seam).",
                    binding.VirtualAddress, functionNumber, isOn);
                return;
            }

            RaiseFunctionNotActuated(trainId, functionNumber,
                string.IsNullOrWhiteSpace(ack.Reason) ? "no acknowledgement" : ack.Reason!);
        }
        catch (Exception ex)
        {
            // Nothing on this background path propagates: a desktop-direct failure degrades,
            // never crashes.
            RaiseFunctionNotActuated(trainId, functionNumber, "unexpected_error:" + ex.GetType().Name);
        }
    }

    /// <summary>Centralises the NotActuated degradation so resolver-absent and every
    /// non-accepted submit produce the same bounded activity + critical log + tray alert.</summary>
    private void RaiseFunctionNotActuated(Guid trainId, int functionNumber, string reason)
    {
        var message = $"{FunctionNotActuatedMessage} (F{functionNumber}, reason: {reason})";

        _logger.LogCritical(
            "[DesktopOpsRealtime] SetFunction F{Function} for train {TrainId} could NOT be actuated at the local UE5 sidecar (reason: {Reason}) — operator alerted, never a silent success.",
            functionNumber, trainId, reason);

        Emit("Alert", message);

        try
        {
            _alertSink.Publish(new TrayNotification(TrayNotificationSeverity.Critical, message));
        }
        catch (Exception trayEx)
        {
            _logger.LogError(trayEx,
                "[DesktopOpsRealtime] Failed to publish the function tray alert (the activity + critical log already fired).");
        }
    }

    public Task EmergencyStopAsync(Guid? trainId, CancellationToken cancellationToken = default)
    {
        // A whole-layout e-stop-all MUST NOT wait on the hub before actuating — a stalled hub
        // would otherwise delay the stop of PHYSICAL hardware. So for an e-stop-ALL the LOCAL
        // actuation is kicked FIRST, fully detached; the hub fan-out follows independently of
        // the local-sidecar outcome.
        if (trainId is null)
            _pendingEmergencyStopActuation = ActuateDesktopDirectEStopAllAsync();

        // The hub call is made regardless of the local outcome. It is not awaited against the
        // sidecar, so a stalled sidecar cannot delay the fan-out either.
        return InvokeIfConnected("EmergencyStop", cancellationToken, trainId);
    }

    /// <summary>Test seam: awaits the most recently published desktop-direct e-stop-all
    /// local-actuation Task, so a test can deterministically await the fire-and-forget
    /// SendEStopAll side effect detached off the UI thread.</summary>
    internal Task WaitForPendingEmergencyStopAsync() => _pendingEmergencyStopActuation;

    /// <summary>Desktop-direct whole-layout e-stop via the local UE5 sidecar, with NO server /
    /// hub hop on this leg. Skipped on a Virtual (SimOnly) layout.
    ///
    /// Failure to confirm is a SAFETY-CRITICAL outcome: the PHYSICAL layout may NOT have stopped,
    /// so the operator is notified immediately via the in-process tray alert sink
    /// (IDesktopAlertSink.Publish → critical TrayNotification) + a bounded activity line + a
    /// critical diagnostic. Nothing propagates: a transport failure must NOT crash the app
    /// (manual track-power cut is the fallback named in the operator alert).</summary>
    private async Task ActuateDesktopDirectEStopAllAsync()
    {
        try
        {
            // Sim-only gate — a Virtual (SimOnly) layout has no physical hardware to e-stop;
            // skip the sidecar actuation entirely.
            if (await IsSimOnlyLayoutAsync().ConfigureAwait(false))
            {
                _logger.LogInformation(
                    "[DesktopOpsRealtime] E-stop-all on a Virtual (SimOnly) layout — sim plane only, not actuating the local sidecar.");
                return;
            }

            Ue5CommandAck ack;
            try
            {
                // No cancellation token is passed through. Once begun, an e-stop is never
                // abandoned by a caller's cancellation.
                ack = await _sidecar.SendEmergencyStopAllAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception tx)
            {
                // Defensive mapping — never a raw transport error on the operator path.
                ack = Ue5CommandAck.NotAccepted("transport_exception:" + tx.GetType().Name);
            }

            if (ack.Accepted)
            {
                // This is logged as a warning rather than information so that every e-stop-all
                // stands out in the diagnostic log, even when it succeeds.
                _logger.LogWarning("[DesktopOpsRealtime] E-STOP-ALL confirmed reached the local UE5 sidecar.");
                return;
            }

            // Transport / sidecar failure on THIS desktop-direct e-stop is the alertable condition:
            // the operator must verify the PHYSICAL layout stopped, not merely trust the hub log.
            RaiseEstopNotConfirmed(string.IsNullOrWhiteSpace(ack.Reason) ? "no acknowledgement" : ack.Reason!);
        }
        catch (Exception ex)
        {
            // Nothing on this background path propagates: a desktop-direct failure degrades,
            // never crashes.
            RaiseEstopNotConfirmed("unexpected_error:" + ex.GetType().Name);
        }
    }

    /// <summary>Whether the CURRENT layout is a Virtual/SimOnly runtime: such a layout has no
    /// physical decoders, so a desktop-direct actuation is skipped. Resolution failures are
    /// fail-SAFE as "not sim-only" — actuation stays on (E-stop-all must always actuate).</summary>
    private async Task<bool> IsSimOnlyLayoutAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        return await IsSimOnlyLayoutAsync(scope.ServiceProvider).ConfigureAwait(false);
    }

    /// <summary>Resolves the CURRENT layout's runtime mode: <see langword="true"/> when the
    /// resolver says Virtual (SimOnly — no physical hardware to actuate), otherwise
    /// <see langword="false"/>. On no current layout or no resolver returns
    /// <see langword="false"/> — the fail-safe default IS Physical actuation. A resolver failure
    /// also degrades to Physical so e-stop-all stays fail-safe (a human must always be able to
    /// stop the physical layout).</summary>
    private async Task<bool> IsSimOnlyLayoutAsync(IServiceProvider services)
    {
        // No current layout, or an empty layout id, counts as physical. Actuation therefore
        // happens rather than being silently skipped.
        var layoutId = _layoutContext.Current?.LayoutId ?? Guid.Empty;
        if (layoutId == Guid.Empty) return false;

        try
        {
            var resolver = services.GetService<IRuntimeAuthorityResolver>();
            // Only an explicit SimOnly outcome suppresses actuation; every other outcome actuates.
            if (resolver is null) return false;

            var result = await resolver.ResolveAsync(layoutId, CancellationToken.None)
                .ConfigureAwait(false);
            return result.Outcome == RuntimeAuthorityOutcome.SimOnly;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DesktopOpsRealtime] Could not resolve layout runtime mode; assuming physical (fail-safe).");
            return false;
        }
    }

    /// <summary>Centralises the e-stop-NOT-confirmed degradation so the sidecar- and transport-
    /// failure branches produce the same bounded one-liner.</summary>
    private void RaiseEstopNotConfirmed(string reason)
    {
        // The packet may never have reached UE5, so the layout may NOT have stopped. Surface it
        // as a SAFETY-CRITICAL diagnostic and alert the operator IMMEDIATELY (an in-process tray
        // notification via the shared IDesktopAlertSink), not only via the activity log.
        var message = $"{EstopNotConfirmedMessage} (reason: {reason})";

        _logger.LogCritical(
            "[DesktopOpsRealtime] EMERGENCY STOP-ALL could NOT be confirmed at the local UE5 sidecar (reason: {Reason}). The PHYSICAL hardware may NOT have stopped — operator alerted to cut track power manually.",
            reason);

        Emit("Alert", message);

        try
        {
            _alertSink.Publish(new TrayNotification(TrayNotificationSeverity.Critical, message));
        }
        catch (Exception trayEx)
        {
            // Alert-sink failure must NEVER swallow the safety signal (the activity + critical
            // log above already fired) nor crash/hang the operator path.
            _logger.LogError(trayEx,
                "[DesktopOpsRealtime] Failed to publish the E-stop tray alert (the activity + critical log already fired).");
        }
    }

    /// <summary>Asks the hub for the full authoritative layout state.</summary>
    public Task RequestStateAsync(CancellationToken cancellationToken = default)
        => InvokeIfConnected("RequestStateSnapshot", cancellationToken);

    private async Task InvokeIfConnected(string method, CancellationToken cancellationToken, params object?[] args)
    {
        var connection = _connection;
        // A missing or non-connected hub is not an error here. In Local mode the verbs complete at
        // once, and only the desktop-direct leg acts.
        if (connection is null || connection.State != HubConnectionState.Connected) return;
        // Exceptions are turned into an activity line, so the Task returned to UI callers never
        // faults. A cancelled token is reported the same way.
        try { await connection.InvokeCoreAsync(method, args, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { Emit("Error", $"{method} failed — {ex.Message}"); }
    }

    /// <summary>Store the latest authoritative state and notify observers on the UI thread.</summary>
    private void PublishState(OpsLayoutState state)
    {
        // The property is set synchronously on the SignalR thread, but observers are notified on
        // the UI thread. A reader polling LayoutState can therefore see the new state before
        // StateReceived fires.
        LayoutState = state;
        Raise(() => StateReceived?.Invoke(this, state));
    }

    /// <summary>
    /// Raise on the UI thread. The hub's handlers run on a SignalR background thread, but the
    /// connection state / activity must be databindable, so off-thread raises are posted to the
    /// UI dispatcher; a raise already on the UI thread runs directly.
    /// </summary>
    private static void Raise(Action raise)
    {
        // On the UI thread the event fires inline. From any other thread it is queued, so
        // subscribers must not assume the event has run by the time the raising method returns.
        if (Dispatcher.UIThread.CheckAccess()) raise();
        else Dispatcher.UIThread.Post(raise);
    }

    private static OpsLayoutState MapSnapshot(LayoutStateSnapshotDto dto) => new(
        TurnoutPositions: dto.TurnoutStates.ToDictionary(kv => kv.Key, kv => kv.Value.Position),
        BlockOccupancy: dto.BlockStates.ToDictionary(kv => kv.Key, kv => kv.Value.IsOccupied),
        SignalAspects: dto.SignalStates.ToDictionary(kv => kv.Key, kv => kv.Value.Aspect),
        Trains: dto.TrainStates.Values
            .Select(t => new OpsTrainState(t.TrainId, t.Name, t.Speed, t.Direction, t.BlockId))
            .ToList());

    /// <summary>Insert/replace one train on the retained snapshot for a live move (keeps its name;
    /// falls back to a short id on a fresh train until the next full snapshot carries its name).</summary>
    private static OpsLayoutState WithTrain(OpsLayoutState prior, Guid trainId, Guid? blockId, int speed, string direction)
    {
        // A train not yet in the snapshot is named after the first 6 hex characters of its id. For
        // example, an id beginning 3f2a91c0… shows as "3f2a91" until a full snapshot supplies the
        // real name.
        var name = prior.Trains.FirstOrDefault(t => t.TrainId == trainId)?.Name ?? trainId.ToString("N")[..6];
        // The moved train is removed and appended, so it goes to the end of the list. The order of
        // trains is not preserved across moves.
        var trains = prior.Trains.Where(t => t.TrainId != trainId)
            .Append(new OpsTrainState(trainId, name, speed, direction, blockId))
            .ToList();
        return prior with { Trains = trains };
    }

    private async Task TearDownAsync()
    {
        if (_connection is null) return;
        var prior = _connection;
        // The field is cleared before the old connection is disposed, so a concurrent
        // InvokeIfConnected sees null and returns instead of invoking on a connection being torn
        // down. The cached layout is reset to empty so a later session never shows the previous
        // session's trains.
        _connection = null;
        LayoutState = OpsLayoutState.Empty;
        try { await prior.DisposeAsync().ConfigureAwait(false); } catch { /* best effort */ }
    }

    private void SetState(OpsConnectionState state)
    {
        State = state;
        Raise(() => StateChanged?.Invoke(this, state));
    }

    private void Emit(string kind, string message)
    {
        // The timestamp is taken when the event happens, not when the UI dispatcher runs it.
        // Queued activity therefore keeps its true order and time.
        var activity = new OpsSessionActivity(kind, message, DateTimeOffset.UtcNow);
        Raise(() => ActivityReceived?.Invoke(this, activity));
    }
}
