/*
 * Tracks whether users are online using only an in-process memory cache. Each activity stores the
 * current UTC time under the prefix plus the user id. A user counts as online while that entry
 * exists and is under five minutes old, and removing the entry marks them offline. Nothing is
 * persisted, so presence is lost on restart and is not shared between processes.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

public class PresenceService : IPresenceService
{
    private static readonly TimeSpan OnlineTimeout = TimeSpan.FromMinutes(5);
    private const string CacheKeyPrefix = "presence:";

    private readonly IMemoryCache _cache;
    private readonly ILogger<PresenceService> _logger;

    public PresenceService(IMemoryCache cache, ILogger<PresenceService> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    public Task<bool> IsUserOnlineAsync(Guid userId)
    {
        var key = GetCacheKey(userId);
        // A missing key covers never seen, expired and set offline, and all three report offline.
        if (!_cache.TryGetValue(key, out DateTime? lastSeen))
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(DateTime.UtcNow - lastSeen!.Value < OnlineTimeout);
    }

    public async Task<Dictionary<Guid, bool>> GetUserPresenceAsync(IEnumerable<Guid> userIds)
    {
        var result = new Dictionary<Guid, bool>();
        // Users are checked one at a time, a repeated id overwrites its own entry, and empty input
        // gives an empty dictionary.
        foreach (var id in userIds)
        {
            result[id] = await IsUserOnlineAsync(id);
        }
        return result;
    }

    public Task UpdateLastActivityAsync(Guid userId)
    {
        var key = GetCacheKey(userId);
        var now = DateTime.UtcNow;
        // The entry expires five minutes after this update at the latest, or sooner if it goes two
        // minutes without being read.
        _cache.Set(key, now, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = OnlineTimeout,
            SlidingExpiration = TimeSpan.FromMinutes(2)
        });
        _logger.LogDebug("Updated last activity for user {UserId}", userId);
        return Task.CompletedTask;
    }

    public Task<DateTime?> GetLastSeenAsync(Guid userId)
    {
        var key = GetCacheKey(userId);
        // Returns null once the entry has expired or been removed, so last-seen is only known for
        // recent activity.
        return Task.FromResult(_cache.Get<DateTime?>(key));
    }

    public async Task SetOnlineAsync(Guid userId)
    {
        await UpdateLastActivityAsync(userId);
        _logger.LogDebug("User {UserId} set to online", userId);
    }

    public Task SetOfflineAsync(Guid userId)
    {
        var key = GetCacheKey(userId);
        _cache.Remove(key);
        _logger.LogDebug("User {UserId} set to offline", userId);
        return Task.CompletedTask;
    }

    private static string GetCacheKey(Guid userId) => $"{CacheKeyPrefix}{userId}";
}
