/*
 * Provides mutual exclusion across cluster instances by using Redis string keys with a TTL, one
 * key per resource name. To acquire, the service writes a token made of this instance's ID and the
 * current UTC ticks, but only if the key is absent, and on success returns a lock object that
 * carries that token. The lock object extends or deletes the key only through Lua scripts that
 * first compare the stored value with its own token. Force release instead matches the instance
 * part of the stored token. Redis errors are logged and swallowed, and null or false is returned
 * wherever a result is expected.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using StackExchange.Redis;
using IDatabase = StackExchange.Redis.IDatabase;

namespace NorraTia.Infrastructure.Scheduling;

/// <summary>
/// Redis-based distributed lock implementation.
/// Uses SET NX EX for atomic lock acquisition and Lua scripts for safe release.
/// </summary>
public class RedisDistributedLockService : IDistributedLockService
{
    private readonly IConnectionMultiplexer _redis;
    private readonly IDatabase _database;
    private readonly ILogger<RedisDistributedLockService> _logger;
    /// <summary>
    /// Prefix of every token this service writes. GetLockHolderAsync and the force-release script
    /// recover it by cutting at the last colon, so an ID that itself contains colons still
    /// round-trips.
    /// </summary>
    private readonly string _instanceId;
    private const string LockKeyPrefix = "norratia:jobs:lock:";

    // Lua script: only delete if the lock value starts with the expected instance ID
    // Match instanceId prefix followed by the unique ticks suffix
    private const string ForceReleaseLuaScript = @"
        local v = redis.call('get', KEYS[1])
        if not v then return 0 end
        local id = string.match(v, '^(.*):[^:]*$')
        if id == ARGV[1] then
            return redis.call('del', KEYS[1])
        end
        return 0";

    public RedisDistributedLockService(
        IConnectionMultiplexer redis,
        ClusterInstanceService clusterInstance,
        ILogger<RedisDistributedLockService> logger)
    {
        _redis = redis;
        _database = redis.GetDatabase();
        _logger = logger;
        _instanceId = clusterInstance.InstanceId;
    }

    public async Task<IDistributedLock?> TryAcquireLockAsync(
        string resourceKey,
        TimeSpan lockTtl,
        CancellationToken cancellationToken = default)
    {
        var lockKey = GetLockKey(resourceKey);
        // For an instance "node-a" and ticks 42 the token is "node-a:42". Because the ticks are
        // part of the token, two acquisitions by the same instance in different ticks get distinct
        // tokens. A lock object left over from an earlier acquisition therefore cannot extend or
        // delete a later one.
        var lockToken = $"{_instanceId}:{DateTime.UtcNow.Ticks}";

        _logger.LogDebug(
            "Attempting to acquire lock for {ResourceKey} with TTL {LockTtl}",
            resourceKey, lockTtl);

        try
        {
            // SET NX EX - atomic acquire with expiration
            var acquired = await _database.StringSetAsync(
                lockKey,
                lockToken,
                lockTtl,
                When.NotExists);

            if (acquired)
            {
                _logger.LogInformation(
                    "Acquired lock for {ResourceKey} with token {LockToken}",
                    resourceKey, lockToken);

                // Both times come from the local clock after the SET returns. They approximate the
                // key's server-side expiry rather than mirror it.
                return new RedisDistributedLock(
                    _database,
                    _logger,
                    resourceKey,
                    lockKey,
                    lockToken,
                    DateTime.UtcNow,
                    DateTime.UtcNow.Add(lockTtl));
            }

            _logger.LogDebug(
                "Failed to acquire lock for {ResourceKey} - already held",
                resourceKey);

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error acquiring lock for {ResourceKey}",
                resourceKey);
            return null;
        }
    }

    public async Task<bool> IsLockedAsync(
        string resourceKey,
        CancellationToken cancellationToken = default)
    {
        var lockKey = GetLockKey(resourceKey);

        try
        {
            // Reports only that some holder exists, whoever it is. A Redis failure reads as
            // unlocked.
            return await _database.KeyExistsAsync(lockKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error checking lock status for {ResourceKey}",
                resourceKey);
            return false;
        }
    }

    public async Task<string?> GetLockHolderAsync(
        string resourceKey,
        CancellationToken cancellationToken = default)
    {
        var lockKey = GetLockKey(resourceKey);

        try
        {
            var value = await _database.StringGetAsync(lockKey);
            if (!value.HasValue)
            {
                return null;
            }

            // Token format is "{instanceId}:{ticks}"
            var token = (string)value!;
            // For "node-a:42" the last colon is at index 6, giving "node-a". If there is no colon
            // (-1) or only a leading colon (0), the whole value is returned unchanged.
            var lastColon = token.LastIndexOf(':');
            return lastColon > 0 ? token[..lastColon] : token;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error getting lock holder for {ResourceKey}",
                resourceKey);
            return null;
        }
    }

    public async Task<bool> ForceReleaseLockAsync(
        string resourceKey,
        string expectedHolderInstanceId,
        CancellationToken cancellationToken = default)
    {
        var lockKey = GetLockKey(resourceKey);

        try
        {
            // The script captures everything before the last colon with a greedy match and deletes
            // the key only if that equals the expected ID. A value with no colon fails the match
            // and is kept. The get and the del run atomically, so a holder that re-acquires in
            // between is not removed.
            var result = await _database.ScriptEvaluateAsync(
                ForceReleaseLuaScript,
                new RedisKey[] { lockKey },
                new RedisValue[] { expectedHolderInstanceId });

            // The script returns the del count, 1, or 0 when the key was missing or held by
            // another instance.
            var released = (int)result == 1;
            if (released)
            {
                _logger.LogWarning(
                    "Force-released stale lock for {ResourceKey} held by dead instance {Holder}",
                    resourceKey, expectedHolderInstanceId);
            }

            return released;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error force-releasing lock for {ResourceKey}",
                resourceKey);
            return false;
        }
    }

    /// <summary>
    /// A resource key "cleanup" becomes "norratia:jobs:lock:cleanup". The same mapping is used by
    /// every method, so they all address the same Redis key.
    /// </summary>
    private static string GetLockKey(string resourceKey)
    {
        return $"{LockKeyPrefix}{resourceKey}";
    }
}

/// <summary>
/// Implementation of IDistributedLock using Redis.
/// </summary>
internal sealed class RedisDistributedLock : IDistributedLock, IAsyncDisposable, IDisposable
{
    private readonly IDatabase _database;
    private readonly ILogger _logger;
    private readonly string _lockKey;
    /// <summary>
    /// Set once by ReleaseAsync under _releaseLock. Once set, IsValid is false and ExtendAsync
    /// refuses.
    /// </summary>
    private bool _released;

    // Lua script for safe lock release (only release if we own it)
    private const string ReleaseLuaScript = @"
        if redis.call('get', KEYS[1]) == ARGV[1] then
            return redis.call('del', KEYS[1])
        else
            return 0
        end";

    // Lua script for lock renewal (only extend if we own it)
    private const string ExtendLuaScript = @"
        if redis.call('get', KEYS[1]) == ARGV[1] then
            return redis.call('pexpire', KEYS[1], ARGV[2])
        else
            return 0
        end";

    public string ResourceKey { get; }
    public string LockToken { get; }
    public DateTime AcquiredAt { get; }
    public DateTime ExpiresAt { get; private set; }

    /// <summary>
    /// Judged only from local state and the local clock, without asking Redis. It can still be true
    /// after the key was taken over by another holder.
    /// </summary>
    public bool IsValid => !_released && DateTime.UtcNow < ExpiresAt;

    public RedisDistributedLock(
        IDatabase database,
        ILogger logger,
        string resourceKey,
        string lockKey,
        string lockToken,
        DateTime acquiredAt,
        DateTime expiresAt)
    {
        _database = database;
        _logger = logger;
        ResourceKey = resourceKey;
        _lockKey = lockKey;
        LockToken = lockToken;
        AcquiredAt = acquiredAt;
        ExpiresAt = expiresAt;
    }

    /// <summary>
    /// Guards the test-and-set of _released, so concurrent ReleaseAsync, Dispose or DisposeAsync
    /// calls send the delete script at most once.
    /// </summary>
    private readonly object _releaseLock = new();

    public async Task<bool> ExtendAsync(TimeSpan extension, CancellationToken cancellationToken = default)
    {
        if (_released)
        {
            _logger.LogWarning(
                "Attempted to extend already released lock for {ResourceKey}",
                ResourceKey);
            return false;
        }

        try
        {
            var result = await _database.ScriptEvaluateAsync(
                ExtendLuaScript,
                new RedisKey[] { _lockKey },
                new RedisValue[] { LockToken, (long)extension.TotalMilliseconds });

            // 0 means the key expired or now holds another token. ExpiresAt is then left
            // unchanged.
            var extended = (int)result == 1;
            if (extended)
            {
                ExpiresAt = DateTime.UtcNow.Add(extension);
                _logger.LogDebug(
                    "Extended lock for {ResourceKey} by {Extension}",
                    ResourceKey, extension);
            }
            else
            {
                _logger.LogWarning(
                    "Failed to extend lock for {ResourceKey} - lock may have expired",
                    ResourceKey);
            }

            return extended;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error extending lock for {ResourceKey}",
                ResourceKey);
            return false;
        }
    }

    public async Task ReleaseAsync(CancellationToken cancellationToken = default)
    {
        bool alreadyReleased;
        // The flag is set before the Redis call. If the call fails, the object still counts as
        // released and the key is left to expire through its TTL.
        lock (_releaseLock)
        {
            alreadyReleased = _released;
            if (!alreadyReleased)
                _released = true;
        }

        if (alreadyReleased)
        {
            return;
        }

        try
        {
            // Only release if we still own the lock (token matches)
            var result = await _database.ScriptEvaluateAsync(
                ReleaseLuaScript,
                new RedisKey[] { _lockKey },
                new RedisValue[] { LockToken });

            // 1 only when the stored token still equals ours. Otherwise the key had expired or
            // belongs to a newer holder, and it is left untouched.
            var released = (int)result == 1;
            if (released)
            {
                _logger.LogInformation(
                    "Released lock for {ResourceKey}",
                    ResourceKey);
            }
            else
            {
                _logger.LogWarning(
                    "Lock for {ResourceKey} was not released - may have already expired or been taken",
                    ResourceKey);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error releasing lock for {ResourceKey}",
                ResourceKey);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Lets callers scope the lock with await using. Repeated disposal is harmless because
        // ReleaseAsync returns early once _released is set.
        await ReleaseAsync();
    }

    public void Dispose()
    {
        // Blocks the calling thread until the release round trip finishes.
        ReleaseAsync().GetAwaiter().GetResult();
    }
}
