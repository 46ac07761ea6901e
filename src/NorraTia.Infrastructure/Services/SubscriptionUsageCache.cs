using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// In-memory cache for subscription usage stats (services, category responses, etc).
/// 
/// Cache key: (organizationId, usageKey)
/// 
/// TTL is enforced on get and stored per-entry;the cache must be cleared when:
/// - New service is created
/// - Service is deactivated/deleted
/// - New response is submitted
/// - Subscription tier changes
/// 
/// Thread-safe via ConcurrentDictionary.
/// </summary>
public sealed class SubscriptionUsageCache : Application.Interfaces.ISubscriptionUsageCache
{
    private readonly ILogger<SubscriptionUsageCache> _logger;
    /// <summary>
    /// The organization is part of the key, so the same usage key in different organizations is
    /// counted separately.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid organizationId, string key), CacheEntry> _cache = new();

    public SubscriptionUsageCache(ILogger<SubscriptionUsageCache> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Attempt to get cached usage count;returns null if missing or expired.
    /// </summary>
    public int? TryGet(string key, Guid organizationId)
    {
        if (_cache.TryGetValue((organizationId, key), out var entry))
        {
            // The comparison is strict, so an entry expiring exactly now counts as expired, and a
            // zero or negative ttl makes a value that is never returned.
            if (entry.ExpiresAtUtc > DateTime.UtcNow)
            {
                return entry.Value;
            }

            // Entry expired, remove it
            _cache.TryRemove((organizationId, key), out _);
        }

        return null;
    }

    /// <summary>
    /// Store usage count in cache with specified TTL.
    /// </summary>
    public void Set(string key, Guid organizationId, int value, TimeSpan ttl)
    {
        // DateTime.Add throws if the result passes DateTime.MaxValue, so a huge ttl such as
        // TimeSpan.MaxValue fails here.
        var expiresAt = DateTime.UtcNow.Add(ttl);
        // Overwrites any existing entry, replacing its value and restarting its expiry.
        _cache[(organizationId, key)] = new CacheEntry(value, expiresAt);
    }

    /// <summary>
    /// Invalidate a cache entry immediately (e.g., after service creation/deactivation).
    /// </summary>
    public void Invalidate(string key, Guid organizationId)
    {
        // Removing a missing key does nothing.
        _cache.TryRemove((organizationId, key), out _);
    }

    /// <summary>
    /// Invalidate all cache entries for an organization (e.g., after plan change).
    /// </summary>
    public void InvalidateOrganization(Guid organizationId)
    {
        // ConcurrentDictionary.Keys returns a snapshot, so removing inside the loop is allowed;
        // entries added for the organization after the snapshot stay cached.
        var keysToRemove = _cache.Keys.Where(k => k.organizationId == organizationId);
        foreach (var key in keysToRemove)
        {
            _cache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Internal cache entry with expiration timestamp.
    /// </summary>
    private record CacheEntry(int Value, DateTime ExpiresAtUtc);
}
