/*
 * Serves the physical panel's state snapshot for a layout by first asking the runtime authority
 * resolver which source applies. It then reads the local simulation engine, reads the live cache,
 * or returns an empty unavailable snapshot. Physical reads check the cached entry against the
 * organization and are refused when the last successful poll is older than the freshness bound.
 * Neither the physical nor the unavailable outcome falls back to the simulator.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The physical panel reads its panel state through this
/// port, so a future persisted comply-mode state layers in behind this seam without touching
/// the panel. The runtime authority decides the source: local simulation, the UE5 live
/// cache, or physical-mode unavailable (never a local-sim fallback for physical layouts).
/// </summary>
public sealed class LocalOperationsStateProvider : IOperationsStateProvider
{
    /// <summary>
    /// Compared against the last successful poll, not the last event: a poll 39 seconds ago is
    /// served as live, one 41 seconds ago is reported as down.
    /// </summary>
    public static readonly TimeSpan LiveFreshnessBound = TimeSpan.FromSeconds(40);

    private readonly IRuntimeAuthorityResolver _authorityResolver;
    private readonly ILiveOperationsStateCache _liveCache;
    private readonly IOperationsEngine _engine;
    private readonly TimeProvider _clock;
    private readonly ILogger<LocalOperationsStateProvider> _logger;

    public LocalOperationsStateProvider(
        IRuntimeAuthorityResolver authorityResolver,
        ILiveOperationsStateCache liveCache,
        IOperationsEngine engine,
        TimeProvider clock,
        ILogger<LocalOperationsStateProvider> logger)
    {
        _authorityResolver = authorityResolver;
        _liveCache = liveCache;
        _engine = engine;
        _clock = clock;
        _logger = logger;
    }

    public async Task<OperationsStateSnapshot> GetSnapshotAsync(Guid layoutId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var authority = await _authorityResolver.ResolveAsync(layoutId, cancellationToken);
        switch (authority.Outcome)
        {
            case RuntimeAuthorityOutcome.SimOnly:
                return ReadLocalSim(layoutId, authority.Reason);

            case RuntimeAuthorityOutcome.Physical:
                return ReadPhysical(layoutId, organizationId, authority.Reason);
            case RuntimeAuthorityOutcome.Unavailable:
            // Any outcome not listed above is also treated as unavailable, so a new enum value
            // cannot silently reach the simulator.
            default:
                _logger.LogWarning(
                    "[OperationsStateProvider] Layout {LayoutId} authority Unavailable — serving physical-mode-unavailable (NO local-sim fallback): {Reason}",
                    layoutId, authority.Reason);
                return Unavailable(authority.Reason);
        }
    }

    private OperationsStateSnapshot ReadLocalSim(Guid layoutId, string reason)
    {
        var state = _engine.CurrentState;
        // The engine holds a single current state; if it belongs to a different layout, an empty
        // projection is returned instead of another layout's blocks and trains.
        var projection = state.LayoutId == layoutId
            ? CtcPanelStateProjector.Project(state)
            : CtcPanelStateResult.Empty();
        return new OperationsStateSnapshot
        {
            Source = OperationsStateSourceKind.LocalSim,
            State = projection,
            Reason = reason
        };
    }

    private OperationsStateSnapshot ReadPhysical(Guid layoutId, Guid organizationId, string authorityReason)
    {
        // Get returns null for a missing entry, an organization mismatch or an empty organization
        // id, so a wrong tenant looks the same as a feed that never connected.
        var entry = _liveCache.Get(layoutId, organizationId);
        if (entry is null)
            return Unavailable($"Physical layout {layoutId} has no UE5 live state yet (feed not connected) — physical-mode unavailable.");

        // A successful empty poll refreshes this timestamp, so a quiet scene stays live even with
        // no events.
        var age = _clock.GetUtcNow() - entry.LastSuccessfulPollUtc;
        if (age > LiveFreshnessBound)
        {
            _logger.LogWarning(
                "[OperationsStateProvider] Physical layout {LayoutId} UE5 feed DOWN (last successful poll {Age:F1}s ago > {Bound:F0}s) — physical-mode unavailable (NO local-sim fallback).",
                layoutId, age.TotalSeconds, LiveFreshnessBound.TotalSeconds);
            return Unavailable($"Physical layout {layoutId} UE5 feed is down (last poll {age.TotalSeconds:F1}s ago) — physical-mode unavailable.");
        }

        // An entry created by a health mark alone has MinValue as its event time, which is
        // reported as no event (null).
        return new OperationsStateSnapshot
        {
            Source = OperationsStateSourceKind.PhysicalLive,
            State = entry.Projection,
            Reason = authorityReason,
            LastUe5EventUtc = entry.LastEventUtc == DateTimeOffset.MinValue ? null : entry.LastEventUtc,
        };
    }

    /// <summary>
    /// Always carries an empty state, so the panel never shows stale projections while unavailable.
    /// </summary>
    private static OperationsStateSnapshot Unavailable(string reason) => new()
    {
        Source = OperationsStateSourceKind.PhysicalUnavailable,
        State = CtcPanelStateResult.Empty(),
        Reason = reason
    };
}
