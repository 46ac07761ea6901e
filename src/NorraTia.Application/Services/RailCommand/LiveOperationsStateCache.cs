using System.Collections.Concurrent;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The physical panel's IOperationsStateProvider — SINGLETON in-memory cache of the UE5
/// digital twin's panel state per layout (the render path). It
/// holds the EXACT same <see cref="CtcPanelStateResult"/> the simulator-path
/// GetCtcPanelStateHandler produces (shared PURE/static CtcPanelStateProjector.Project of
/// engine.CurrentState — Blocks + Trains + occupancy, the same authored fields — only the
/// SOURCE differs: local-sim engine.CurrentState vs this cache), and records the wall-clock
/// instant of the last successful UE5 poll — the only way the UI can distinguish "connected"
/// (a fresh successful read, even an empty one) from "down" (no successful read within the
/// freshness bound). Faults are deliberately NOT modeled in v1: the UE5 scene has no fault
/// state or fault field to project, so Fault stays the default (None/""). The poller
/// refreshes this (Publish for event batches, MarkConnectivityHealthy for a successful empty
/// poll); the physical panel reads through LocalOperationsStateProvider.
/// </summary>
public sealed class LiveOperationsStateCache : ILiveOperationsStateCache
{
    // Concurrent because the background poller publishes on a timer while display
    // clients read — a plain Dictionary is NOT safe for concurrent read+write.
    private readonly ConcurrentDictionary<Guid, Entry> _cache = new();

    /// <summary>
    /// Fired after <see cref="Publish"/> REPLACES a projection — the physical panel's
    /// SignalR wake-up. Carries (layoutId, organizationId), the cache's trusted tenant key
    /// (defense in depth — a mismatched layoutId can't borrow another org's live
    /// state). NOTE: invoked synchronously on the publishing (poller) thread; the
    /// poller MUST Publish from a thread that can safely await a SignalR call + a
    /// CtcPanelStateResult fetch — never a RailCommand API request thread.
    /// </summary>
    public event Action<Guid, Guid>? Updated;

    /// <summary>
    /// Replaces the whole entry for the layout, including the organisation, and then raises Updated
    /// after the write so handlers read the new projection.
    /// </summary>
    public void Publish(Guid layoutId, Guid organizationId, CtcPanelStateResult projection, DateTimeOffset lastEventUtc)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // Publish sets both timestamps to lastEventUtc, so an event batch also counts as a
        // successful poll for freshness; an older lastEventUtc than the current health time moves
        // health backwards.
        _cache[layoutId] = new Entry(organizationId, projection, lastEventUtc, lastEventUtc);
        Updated?.Invoke(layoutId, organizationId);
    }

    /// <summary>
    /// Keeps the feed marked as connected without touching the stored projection or event time.
    /// </summary>
    public void MarkConnectivityHealthy(Guid layoutId, Guid organizationId, DateTimeOffset polledAtUtc)
    {
        // Refresh ONLY the health timestamp — deliberately NOT Updated: an empty poll
        // carries no state change, so there's nothing for the panel to re-render.
        _cache.AddOrUpdate(
            layoutId,
            _ => new Entry(organizationId, CtcPanelStateResult.Empty(), DateTimeOffset.MinValue, polledAtUtc),
            (_, existing) => existing with { OrganizationId = organizationId, LastSuccessfulPollUtc = polledAtUtc });
    }

    public LiveOperationsStateEntry? Get(Guid layoutId, Guid expectedOrganizationId)
    {
        // An empty organisation id never matches, so an unscoped caller gets nothing even if some
        // entry holds Guid.Empty.
        if (expectedOrganizationId == Guid.Empty)
            return null;
        // The key is the layout alone, but the read also requires the stored organisation to
        // match; a mismatch returns null, exactly like a missing layout.
        return _cache.TryGetValue(layoutId, out var entry) && entry.OrganizationId == expectedOrganizationId
            ? new LiveOperationsStateEntry(entry.Projection, entry.LastEventUtc, entry.LastSuccessfulPollUtc)
            : null;
    }

    /// <summary>
    /// Immutable so that AddOrUpdate can swap whole entries with "with" and readers never see a
    /// half-updated entry.
    /// </summary>
    private sealed record Entry(
        Guid OrganizationId,
        CtcPanelStateResult Projection,
        DateTimeOffset LastEventUtc,
        DateTimeOffset LastSuccessfulPollUtc);
}
