/*
 * Every method completes synchronously and returns a finished task; the cancellation tokens are
 * not used. Entries expire a fixed time after they are set, one hour unless a duration is passed.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Caching.Memory;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// <see cref="ICacheService"/> over the process-wide <see cref="IMemoryCache"/>, for hosts without
/// Redis. Values are kept as objects, not serialized; patterns use Redis glob syntax (<c>*</c>, <c>?</c>).
/// </summary>
public class InMemoryCacheService : ICacheService
{
    private static readonly TimeSpan DefaultExpiration = TimeSpan.FromHours(1);
    private readonly IMemoryCache _cache;

    public InMemoryCacheService(IMemoryCache cache) => _cache = cache;

    /// <summary>
    /// A stored null, or a value of another type, reads as default.
    /// </summary>
    public Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(_cache.TryGetValue(key, out var value) && value is T typed ? typed : default);

    public Task SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        _cache.Set(key, value, expiration ?? DefaultExpiration);
        return Task.CompletedTask;
    }

    /// <summary>
    /// True for any entry under the key, even one that GetAsync would report as default.
    /// </summary>
    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(_cache.TryGetValue(key, out _));

    public Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        _cache.Remove(key);
        return Task.CompletedTask;
    }

    public Task RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
    {
        // Escaping first turns * and ? into \* and \?, which are then widened; every other
        // character stays literal. Example: user:* becomes ^user:.*$, which matches user:42 but
        // not xuser:1.
        var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        // Keys can only be enumerated on the concrete MemoryCache; with any other implementation
        // nothing is removed. The matching keys are copied to a list before removal.
        if (_cache is MemoryCache memoryCache)
        {
            foreach (var key in memoryCache.Keys.OfType<string>().Where(k => regex.IsMatch(k)).ToList())
                _cache.Remove(key);
        }
        return Task.CompletedTask;
    }

    public async Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        // A cached value of another type counts as a miss and is replaced by the factory's result.
        if (_cache.TryGetValue(key, out var cached) && cached is T hit) return hit;

        var value = await factory();
        _cache.Set(key, value, expiration ?? DefaultExpiration);
        return value;
    }
}
