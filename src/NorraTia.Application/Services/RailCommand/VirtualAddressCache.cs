using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The Law 17 bounded-staleness virtual-address cache (NIT-CQ-1.2 §3.3). Mirrors
/// <c>SidecarStationIdCache</c> (§3.4):
/// <list type="bullet">
///   <item><description>The board is re-polled via <see cref="RefreshAsync"/> on a cache miss OR when the
///     snapshot is older than <see cref="SnapshotTtl"/> (30 s) — rev3 §3.3/§3.4.</description></item>
///   <item><description>NEVER a guess: a never-refreshed / unreachable / stale snapshot, an
///     unresolvable trainId, an UNRESOLVABLE assignment (unassigned/cold/unbound ⇒ BLOCK), or an
///     ambiguous board (trainId bound more than once) all resolve to null ⇒ the writer BLOCKS
///     (fail-closed). Freshness is checked on the snapshot age only (Law 0/25).</description></item>
///   <item><description>Readers see a fully swapped immutable map (all-or-nothing swap); the
///     board is eventual, never synchronously draining the 10 Hz pulse (Law 3/11/16).</description></item>
/// </list>
/// </summary>
public sealed class VirtualAddressCache : IVirtualAddressCache
{
    /// <summary>
    /// SNAPSHOT TTL = 30 s (§3.4). A snapshot older than this forces a re-poll on the next lookup; if the
    /// re-poll fails the snapshot stays stale and the lookup resolves to a fail-closed BLOCK.
    /// </summary>
    public static readonly TimeSpan SnapshotTtl = TimeSpan.FromSeconds(30);

    private readonly ISidecarAssignmentBoardSource _boardSource;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<VirtualAddressCache> _logger;

    private readonly object _swap = new();
    private IReadOnlyDictionary<Guid, VirtualAddressBinding> _byTrainId = new Dictionary<Guid, VirtualAddressBinding>();
    /// <summary>
    /// MinValue makes the first lookup stale, so the first ResolveAsync always polls the board.
    /// </summary>
    private DateTimeOffset _lastSuccessfulReadAt = DateTimeOffset.MinValue;

    public VirtualAddressCache(
        ISidecarAssignmentBoardSource boardSource,
        TimeProvider timeProvider,
        ILogger<VirtualAddressCache> logger)
    {
        _boardSource = boardSource;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<VirtualAddressBinding?> ResolveAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        // A fresh hit avoids the board round-trip; a miss or stale snapshot pays exactly one
        // re-poll, then the result is final for this call.
        var hit = TryMatchFresh(trainId);
        if (hit is not null)
            return hit;

        await RefreshAsync(cancellationToken).ConfigureAwait(false);

        hit = TryMatchFresh(trainId);
        if (hit is null)
            _logger.LogDebug(
                "[VirtualAddressCache] Unresolvable/stale/ambiguous virtual address for train {TrainId} after re-poll — writer will BLOCK (fail-closed).",
                trainId);
        return hit;
    }

    /// <inheritdoc />
    public async Task<int> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var bindings = await _boardSource.GetBindingsAsync(cancellationToken).ConfigureAwait(false);
        // A null board read returns -1 and leaves the old map and timestamp untouched, so it keeps
        // ageing and, past 30 s, resolves every train to null.
        if (bindings is null)
            return -1;

        // AUTHORITY: >1 binding for the same TrainId ⇒ AMBIGUOUS ⇒ null ⇒ BLOCK (Law 17/36).
        // Never silently discards, never grants availability.
        var map = new Dictionary<Guid, VirtualAddressBinding?>();
        foreach (var binding in bindings)
        {
            // Guid.Empty bindings are skipped so they can neither match a lookup nor be counted as
            // duplicates.
            if (binding.TrainId == Guid.Empty)
                continue; // unbound / cold lanes have no trainId

            if (map.ContainsKey(binding.TrainId))
            {
                _logger.LogWarning(
                    "[VirtualAddressCache] Ambiguous assignment board: train {TrainId} is bound to more than one virtual address — refusing to pick (BLOCK).",
                    binding.TrainId);
                // A duplicate stores null instead of dropping the entry, so a third binding for
                // the same train keeps it null and lookups miss; the ambiguity warning is logged
                // once per extra binding.
                map[binding.TrainId] = null; // ambiguous ⇒ BLOCK, never a guess
            }
            else
            {
                map[binding.TrainId] = binding;
            }
        }

        // Map and timestamp are swapped together under the lock, so a reader never pairs a new map
        // with an old age or the reverse.
        lock (_swap)
        {
            _byTrainId = map!;
            _lastSuccessfulReadAt = _timeProvider.GetUtcNow();
        }

        // The count is of raw board rows, including skipped empty-train rows and duplicates, not
        // of resolvable trains.
        return bindings.Count;
    }

    private VirtualAddressBinding? TryMatchFresh(Guid trainId)
    {
        if (trainId == Guid.Empty)
            return null;

        IReadOnlyDictionary<Guid, VirtualAddressBinding?> snap;
        DateTimeOffset readAt;
        lock (_swap)
        {
            snap = _byTrainId;
            readAt = _lastSuccessfulReadAt;
        }

        // Age only (_timeProvider.GetUtcNow() arithmetic); never a TimeOfDay compare (Law 25).
        if (_timeProvider.GetUtcNow() - readAt > SnapshotTtl)
            return null;

        // A stored null (ambiguous) and an absent key both resolve to null.
        return snap.TryGetValue(trainId, out var binding) ? binding : null;
    }
}
