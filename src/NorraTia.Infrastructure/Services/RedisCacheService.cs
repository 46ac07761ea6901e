/*
 * Every call takes the default database from the shared multiplexer and works on string keys
 * holding JSON. GetOrSetAsync reads first and only on a miss runs the factory and writes through
 * SetAsync. RemoveByPatternAsync scans keys server by server and deletes them one at a time. Only
 * that scan observes the cancellation token.
 */
using System.Text.Json;
using NorraTia.Application.Interfaces;
using StackExchange.Redis;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// <see cref="ICacheService"/> over Redis: values are stored as JSON strings, with a one-hour
/// lifetime unless one is given; patterns use Redis glob syntax (<c>*</c>, <c>?</c>).
/// </summary>
public class RedisCacheService : ICacheService
{
    private static readonly TimeSpan DefaultExpiration = TimeSpan.FromHours(1);
    private readonly IConnectionMultiplexer _redis;

    public RedisCacheService(IConnectionMultiplexer redis) => _redis = redis;

    private StackExchange.Redis.IDatabase Database => _redis.GetDatabase();

    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        var value = await Database.StringGetAsync(key);
        // A missing key and an empty string both give default(T), so null for a reference type and
        // 0 for an int.
        return value.IsNullOrEmpty ? default : JsonSerializer.Deserialize<T>(value.ToString());
    }

    public Task SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default) =>
        Database.StringSetAsync(key, JsonSerializer.Serialize(value), expiration ?? DefaultExpiration);

    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) =>
        Database.KeyExistsAsync(key);

    public Task RemoveAsync(string key, CancellationToken cancellationToken = default) =>
        Database.KeyDeleteAsync(key);

    public async Task RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
    {
        foreach (var endpoint in _redis.GetEndPoints())
        {
            var server = _redis.GetServer(endpoint);
            // Replicas hold copies of a primary's keys, so only primaries are scanned.
            if (server.IsReplica) continue;
            // Each match is deleted through the default database as the scan proceeds, not in one
            // batch.
            await foreach (var key in server.KeysAsync(pattern: pattern).WithCancellation(cancellationToken))
                await Database.KeyDeleteAsync(key);
        }
    }

    public async Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        var value = await Database.StringGetAsync(key);
        // The hit test is the same as in GetAsync, so an empty stored string also counts as a miss
        // and runs the factory.
        if (!value.IsNullOrEmpty) return JsonSerializer.Deserialize<T>(value.ToString())!;

        var created = await factory();
        await SetAsync(key, created, expiration, cancellationToken);
        return created;
    }
}
