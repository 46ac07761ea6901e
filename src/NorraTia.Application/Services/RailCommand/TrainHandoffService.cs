using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The SYS-035 raw-occupancy orchestrator. One signal → resolve the
/// derived graph → infer (cross-checking identity) → execute a
/// <see cref="TrainHandoffCommand"/> (walk), a <see cref="BlockCommand"/>
/// (occupy without identity), or nothing (ack-only — the block keeps its
/// previous state/train).
/// </summary>
public sealed class TrainHandoffService : ITrainHandoffService
{
    private readonly IOperationsEngine _engine;
    private readonly IDerivedGraphProvider _graphProvider;
    private readonly ITrainHandoffEngine _handoffEngine;
    private readonly ITrainIdentityResolver _identityResolver;
    private readonly ILiveOperationsStateCache _liveCache;
    private readonly TimeProvider _clock;
    private readonly ILogger<TrainHandoffService> _logger;

    public TrainHandoffService(
        IOperationsEngine engine,
        IDerivedGraphProvider graphProvider,
        ITrainHandoffEngine handoffEngine,
        ITrainIdentityResolver identityResolver,
        ILiveOperationsStateCache liveCache,
        TimeProvider clock,
        ILogger<TrainHandoffService> logger)
    {
        _engine = engine;
        _graphProvider = graphProvider;
        _handoffEngine = handoffEngine;
        _identityResolver = identityResolver;
        _liveCache = liveCache;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Publishing sits in finally, so the panel snapshot goes out even when handling throws or is
    /// cancelled, and the original exception still propagates.
    /// </summary>
    public async Task<TrainHandoffOutcome> HandleRawOccupancyAsync(
        RawOccupancySignal signal,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await HandleRawOccupancyCoreAsync(signal, cancellationToken);
        }
        finally
        {
            // Live surface: publish the
            // post-application snapshot — the single write point for
            // traffic-driven state, every branch (walk/occupy/ack-only) and
            // every exit (including mid-way throws). A broken publish is
            // logged and swallowed: the hot path never fails the signal
            // over its own telemetry.
            PublishLiveState(signal);
        }
    }

    /// <summary>
    /// Never throws: a projection or cache failure is only logged, so it cannot replace or mask the
    /// outcome of the signal.
    /// </summary>
    private void PublishLiveState(RawOccupancySignal signal)
    {
        try
        {
            var snapshot = CtcPanelStateProjector.Project(_engine.CurrentState);
            _liveCache.Publish(
                signal.LayoutId,
                signal.OrganizationId,
                snapshot,
                _clock.GetUtcNow());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[TrainHandoff] Live-state cache publish failed for layout {LayoutId}",
                signal.LayoutId);
        }
    }

    private async Task<TrainHandoffOutcome> HandleRawOccupancyCoreAsync(
        RawOccupancySignal signal,
        CancellationToken cancellationToken)
    {
        // Initialization comes first, so every later read of CurrentState and every command
        // targets this signal's layout and session.
        await _engine.InitializeAsync(
            signal.LayoutId, signal.SessionId, signal.OrganizationId, cancellationToken);

        // A release skips graph lookup and inference entirely; the block is cleared no matter
        // which train held it.
        if (!signal.IsOccupied)
        {
            // Release ends SYS-035 immediately: clear the occupant → Unassigned
            // (SYS-026), identity dropped (SYS-035 ¶5).
            await _engine.ExecuteAsync(
                new BlockCommand(signal.BlockNodeId, BlockCommandAction.Release, null),
                cancellationToken);
            return TrainHandoffOutcome.NoInference;
        }

        var graph = await _graphProvider.GetCurrentAsync(signal.LayoutId, cancellationToken);
        // Without topology there is nothing to infer from, so the block is occupied anonymously
        // rather than left untouched.
        if (graph is null)
        {
            // No derived graph → no topology → plain occupancy (SYS-034 §6.11.4),
            // no identity inference.
            _logger.LogDebug(
                "[TrainHandoff] No derived graph for layout {LayoutId}; occupying block {Block} without identity",
                signal.LayoutId, signal.BlockNodeId);
            await OccupyAnonymouslyAsync(signal.BlockNodeId, cancellationToken);
            return TrainHandoffOutcome.NoInference;
        }

        // Independent-source cross-check input (SYS-035 ¶3):
        // resolve the device reading through the trust chain. Nil when no
        // addressable device / resolver declined / resolution failed.
        var resolved = await ResolveCrossCheckAsync(signal, cancellationToken);

        // State is read after initialization and before any command, so inference sees the blocks
        // and trains as they stood before this signal.
        var state = _engine.CurrentState;
        var inference = _handoffEngine.Infer(
            signal.BlockNodeId, graph, state.Blocks, state.Trains, resolved);

        // A disagreement is only logged; the inferred train is still walked, and the device
        // reading never overrides it.
        if (inference.CrossCheckDisagreement)
        {
            _logger.LogWarning(
                "[TrainHandoff] Cross-check DISAGREEMENT on layout {LayoutId} block {Block}: inferred train {Inferred} != device-resolved {Device} (surfaced for #518; inference still wins)",
                signal.LayoutId, signal.BlockNodeId, inference.TrainId, resolved);
        }

        // A walk needs both a train and a source block; if either is missing, the block falls
        // through to anonymous occupancy.
        if (inference.TrainId is { } train && inference.SourceBlockId is { } source)
        {
            await _engine.ExecuteAsync(
                new TrainHandoffCommand(
                    signal.BlockNodeId,
                    source,
                    train),
                cancellationToken);

            _logger.LogInformation(
                "[TrainHandoff] {Status} on layout {LayoutId}: train {Train} walked {Source} -> {New}",
                inference.Status, signal.LayoutId, train, source, signal.BlockNodeId);

            return new TrainHandoffOutcome(
                inference.Status, train, source, inference.CrossCheckDisagreement);
        }

        // Entering-but-unresolved (or cleanly added): plain occupied without
        // identity.
        await OccupyAnonymouslyAsync(signal.BlockNodeId, cancellationToken);

        _logger.LogInformation(
            "[TrainHandoff] {Status} on layout {LayoutId} block {Block}: occupied without identity (no confident inference)",
            inference.Status, signal.LayoutId, signal.BlockNodeId);

        // The status is still returned when no identity is resolved, so callers can tell why the
        // occupancy is anonymous.
        return new TrainHandoffOutcome(
            inference.Status, null, null, inference.CrossCheckDisagreement);
    }

    private async Task OccupyAnonymouslyAsync(Guid blockNodeId, CancellationToken ct)
    {
        await _engine.ExecuteAsync(
            new BlockCommand(blockNodeId, BlockCommandAction.Occupy, null),
            ct);
    }

    /// <summary>
    /// The bounded cross-check resolve (SYS-035 ¶3): resolve the
    /// signal's device address through <see cref="ITrainIdentityResolver"/>.
    /// Returns nil — never throws — when the signal has no addressable device,
    /// the resolver declines, or resolution errors; a nil cross-check simply
    /// leaves a confident inference un-suppressed.
    /// </summary>
    private async Task<Guid?> ResolveCrossCheckAsync(
        RawOccupancySignal signal, CancellationToken ct)
    {
        // A signal without a detection address yields no cross-check, and inference proceeds on
        // its own.
        if (signal.DetectionAddress is not { } address)
        {
            return null;
        }

        // Any resolver exception turns into null, so a failing device lookup never blocks
        // occupancy handling.
        try
        {
            var resolution = await _identityResolver.ResolveAsync(
                signal.OrganizationId,
                signal.LayoutId,
                address,
                signal.DetectionSystem,
                ct);

            return resolution.TrainId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "[TrainHandoff] Cross-check resolve failed for address {Address} on layout {LayoutId}; continuing without cross-check",
                address, signal.LayoutId);
            return null;
        }
    }
}
