using Microsoft.Extensions.Caching.Memory;

namespace NorraTia.Application.Services.RulebookEngine;

/// <summary>
/// In-memory cache of resolved rulesets keyed by (LayoutId, AsOf
/// date). Invalidation is explicit through the Invalidate* and Clear
/// methods — the resolver itself stays a pure query path.
///
/// Cache TTL is set generously (1 hour absolute) — invalidations are
/// explicit so the absolute timer is just a backstop against leaks if
/// a writer forgets to call the hook.
/// </summary>
public sealed class EffectiveRulesetCache : IEffectiveRulesetCache
{
    private readonly IMemoryCache _cache;
    /// <summary>
    /// This is an absolute limit: reading an entry does not extend its life.
    /// </summary>
    private static readonly TimeSpan DefaultTtl = TimeSpan.FromHours(1);

    // Two reverse indexes mirror the non-cache state we need for
    // invalidation. Writes go through the GetOrAdd/Add calls so the
    // ConcurrentDictionary handles thread safety on the outer map;
    // the inner HashSets are protected by the separate _indexLock.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, HashSet<string>> _keysByLayout = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, HashSet<Guid>> _layoutsByRulebook = new();
    private readonly object _indexLock = new();

    public EffectiveRulesetCache(IMemoryCache cache)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    public bool TryGet(Guid layoutId, DateOnly asOf, out IReadOnlyList<EffectiveRule> cached)
    {
        var key = BuildKey(layoutId, asOf);
        // A stored null counts as a miss, so callers never get null back from a hit.
        if (_cache.TryGetValue<IReadOnlyList<EffectiveRule>>(key, out var value) && value is not null)
        {
            cached = value;
            return true;
        }

        // Callers get an empty list on a miss, never null, but must check the return value to tell
        // a miss from an empty ruleset.
        cached = Array.Empty<EffectiveRule>();
        return false;
    }

    public void Set(Guid layoutId, DateOnly asOf, IReadOnlyList<EffectiveRule> ruleset)
    {
        ArgumentNullException.ThrowIfNull(ruleset);
        var key = BuildKey(layoutId, asOf);

        // Compute reverse-index inputs once: the set of rulebook ids this
        // ruleset references. Subset selection per rule means a layout
        // could include rules from rulebook A only, even when bound to
        // A + B — we only want the rules that materialised in the cache.
        var rulebookIds = ruleset
            .Select(r => r.SystemRulebookId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToArray();

        // The key is indexed before the value is stored. An eviction callback that runs later can
        // then always find the key to remove it.
        lock (_indexLock)
        {
            _keysByLayout.GetOrAdd(layoutId, _ => new HashSet<string>()).Add(key);
            foreach (var bookId in rulebookIds)
            {
                _layoutsByRulebook.GetOrAdd(bookId, _ => new HashSet<Guid>()).Add(layoutId);
            }
        }

        var opts = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = DefaultTtl
        };

        // Drop stale reverse-index entries when MemoryCache evicts the
        // cache value via TTL expiration or LRU pressure. Without this
        // the layout->keys sets would grow forever and InvalidateLayout
        // would try (and no-op) to remove keys that were already gone.
        // A replaced entry leaves the key live, so it stays indexed.
        opts.RegisterPostEvictionCallback((evictedKey, _, reason, _) =>
        {
            // Replaced means Set ran again for the same layout and date. The key still holds a
            // value, so it must stay in the index.
            if (reason == EvictionReason.Replaced || evictedKey is not string k)
            {
                return;
            }

            lock (_indexLock)
            {
                if (_keysByLayout.TryGetValue(layoutId, out var keys))
                {
                    keys.Remove(k);
                    if (keys.Count == 0)
                    {
                        // The empty set is dropped so layouts that have no cached dates stop
                        // taking up space in the index.
                        _keysByLayout.TryRemove(layoutId, out _);
                    }
                }
            }
        });

        _cache.Set<IReadOnlyList<EffectiveRule>>(key, ruleset, opts);
    }

    public void InvalidateLayout(Guid layoutId)
    {
        string[] keys;
        lock (_indexLock)
        {
            // TryRemove under the lock means that when two calls race, only one of them gets the
            // key set.
            if (!_keysByLayout.TryRemove(layoutId, out var set))
            {
                keys = Array.Empty<string>();
            }
            else
            {
                keys = set.ToArray();
            }

            // Sweep the layout from every rulebook reverse entry too.
            foreach (var (_, layouts) in _layoutsByRulebook)
            {
                // A layout with no remaining entries could still be swept again by a later
                // rulebook invalidation. Removing it here prevents that.
                layouts.Remove(layoutId);
            }
        }

        // Entries are removed outside the lock because eviction callbacks take the same lock.
        foreach (var key in keys)
        {
            _cache.Remove(key);
        }
    }

    public void InvalidateSystemRulebook(Guid systemRulebookId)
    {
        Guid[] layoutsToSweep;
        lock (_indexLock)
        {
            // Returns without doing anything when no cached ruleset has referenced this rulebook
            // since the last Clear.
            if (!_layoutsByRulebook.TryRemove(systemRulebookId, out var layouts))
            {
                return;
            }

            layoutsToSweep = layouts.ToArray();
        }

        foreach (var layoutId in layoutsToSweep)
        {
            // Each layout loses all of its dates, including those whose rules did not come from
            // this rulebook.
            InvalidateLayout(layoutId);
        }
    }

    public void Clear()
    {
        string[] snapshot;
        lock (_indexLock)
        {
            // The keys are copied before the indexes are cleared. Only keys tracked here are
            // removed; other users of the shared IMemoryCache are left alone.
            snapshot = _keysByLayout.Values.SelectMany(s => s).ToArray();
            _keysByLayout.Clear();
            _layoutsByRulebook.Clear();
        }

        foreach (var key in snapshot)
        {
            _cache.Remove(key);
        }
    }

    /// <summary>
    /// The date is written as yyyy-MM-dd, so keys do not depend on the current culture. Each
    /// calendar date gets its own entry.
    /// </summary>
    internal static string BuildKey(Guid layoutId, DateOnly asOf) =>
        $"effective-ruleset:{layoutId:D}:{asOf:yyyy-MM-dd}";
}
