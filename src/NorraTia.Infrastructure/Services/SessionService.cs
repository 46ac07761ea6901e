/*
 * Stores user login sessions in SQL through the TenantDbContext, with an optional Redis layer that
 * holds a JSON copy of each session under "session:{id}" and a per-user set
 * "user_sessions:{userId}" of session IDs. Create and invalidate write SQL first and then Redis,
 * and Redis copies are written with a 24-hour expiry that matches the session's ExpiresAt at
 * creation. Validation reads Redis first; on a hit it refreshes LastActivityAt there and pushes
 * the SQL update to a background task that uses its own context from the factory. On a Redis miss
 * it reads SQL and re-caches the session. Invalidating one session, cleanup and limit eviction all
 * go through InvalidateSessionInternalAsync. Without a Redis connection the service runs on SQL
 * alone, and the count and cleanup methods return the fixed values 1 and 0.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using StackExchange.Redis;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services;

public class SessionService : ISessionService
{
    /// <summary>
    /// Null when no Redis connection is supplied; every Redis step checks it first.
    /// </summary>
    private readonly IConnectionMultiplexer? _redis;
    private readonly IDistributedCache _cache;
    /// <summary>
    /// Request-scoped context for all awaited reads and writes. The background update in
    /// ValidateSessionAsync does not use it, because that work can still be running after the
    /// request has finished with this context.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IDbContextFactory<TenantDbContext> _dbContextFactory;
    private readonly ILogger<SessionService> _logger;
    /// <summary>
    /// Used for every write to Redis. IgnoreCycles drops back-references in the UserSession graph
    /// instead of throwing. Reads deserialize with default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
        WriteIndented = false
    };

    // Reason constants for session invalidation
    private const string InvalidationReasonUnknown = "unknown";
    /// <summary>
    /// These reason strings only appear in log messages and are never stored on the session.
    /// </summary>
    private const string InvalidationReasonExpired = "expired";
    private const string InvalidationReasonSessionLimitExceeded = "session_limit_exceeded";
    private const string InvalidationReasonUserLogout = "user_logout";

    // Live sessions a user may hold in Redis; CreateSessionAsync and InvalidateOldestSessionAsync share it.
    private const int MaxSessionsPerUser = 5;

    public SessionService(
        IDistributedCache cache,
        TenantDbContext dbContext,
        IDbContextFactory<TenantDbContext> dbContextFactory,
        ILogger<SessionService> logger,
        IConnectionMultiplexer? redis = null)
    {
        _redis = redis;
        _cache = cache;
        _dbContext = dbContext;
        _dbContextFactory = dbContextFactory;
        _logger = logger;
    }

    /// <summary>
    /// The SQL save happens before any Redis call, so the row exists even if a Redis call later
    /// throws. ValidateSessionAsync can still accept that session through its SQL fallback.
    /// </summary>
    public async Task<UserSession> CreateSessionAsync(Guid userId, string deviceInfo, string ipAddress)
    {
        // ExpiresAt is fixed at 24 hours after creation, the same span as the Redis TTL written
        // below.
        var session = new UserSession
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            DeviceInfo = deviceInfo,
            IpAddress = ipAddress,
            CreatedAt = DateTime.UtcNow,
            LastActivityAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(24),
            IsActive = true
        };

        await _dbContext.UserSessions.AddAsync(session);
        await _dbContext.SaveChangesAsync();
        
        _logger.LogInformation("Session {SessionId} persisted to SQL for user {UserId} from {IpAddress}", session.Id, userId, ipAddress);

        if (_redis != null)
        {
            var db = _redis.GetDatabase();
            var key = $"session:{session.Id}";

            // Enforce 5-session limit (Redis)
            var sessionCount = await db.SetLengthAsync($"user_sessions:{userId}");
            // The count is read before this session joins the set, so a fifth existing entry
            // evicts one and the new session becomes the fifth. Stale IDs in the set are pruned
            // before the live count is checked again.
            if (sessionCount >= MaxSessionsPerUser)
            {
                // Eviction runs before the new ID is added, so the new session cannot be chosen as
                // the oldest.
                await InvalidateOldestSessionAsync(userId);
            }

            // Store in Redis
            await db.StringSetAsync(key, JsonSerializer.Serialize(session, JsonOptions), TimeSpan.FromHours(24));
            // The set has no expiry of its own, so IDs stay in it after their session key expires.
            // InvalidateOldestSessionAsync prunes those IDs.
            await db.SetAddAsync($"user_sessions:{userId}", session.Id.ToString());
        }

        _logger.LogInformation("Created session {SessionId} for user {UserId}", session.Id, userId);

        return session;
    }

    /// <summary>
    /// Returns true when the session is active and unexpired in either store, and a Redis hit skips
    /// SQL entirely. A cached copy that is inactive or expired does not return false; control falls
    /// through to the SQL check.
    /// </summary>
    public async Task<bool> ValidateSessionAsync(Guid sessionId)
    {
        // 1. Try Redis first (Fast)
        if (_redis != null)
        {
            var db = _redis.GetDatabase();
            var sessionData = await db.StringGetAsync($"session:{sessionId}");
            if (sessionData.HasValue)
            {
                var session = JsonSerializer.Deserialize<UserSession>(sessionData.ToString(), (JsonSerializerOptions?)null);
                if (session != null && session.IsActive && session.ExpiresAt > DateTime.UtcNow)
                {
                    // Update last activity in Redis
                    session.LastActivityAt = DateTime.UtcNow;
                    // Rewriting the key resets its TTL to 24 hours from now, so the key can
                    // outlive ExpiresAt. The ExpiresAt check above still rejects the session once
                    // that time passes, and CleanupExpiredSessionsAsync looks for these leftover
                    // keys.
                    await db.StringSetAsync($"session:{sessionId}", JsonSerializer.Serialize(session, JsonOptions), TimeSpan.FromHours(24));
                    
                    // Fire and forget update to SQL using independent context
                    _ = Task.Run(async () => 
                    {
                        try
                        {
                            await using var isolatedContext = await _dbContextFactory.CreateDbContextAsync();
                            // FindAsync returns a tracked entity, so setting LastActivityAt and
                            // saving issues an update.
                            var s = await isolatedContext.UserSessions.FindAsync(sessionId);
                            if (s != null) 
                            {
                                s.LastActivityAt = DateTime.UtcNow;
                                await isolatedContext.SaveChangesAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to update session {SessionId} last activity in SQL", sessionId);
                        }
                    });

                    return true;
                }
            }
        }

        // 2. Fallback to SQL (for when Redis is cold or disconnected)
        var dbSession = await _dbContext.UserSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId);

        if (dbSession != null && dbSession.IsActive && dbSession.ExpiresAt > DateTime.UtcNow)
        {
            _logger.LogInformation("Session {SessionId} validated from SQL fallback", sessionId);
            
            // Re-hydrate Redis cache if available
            if (_redis != null)
            {
                var db = _redis.GetDatabase();
                // Only the session key is restored, not the user_sessions set. A session brought
                // back this way is therefore not counted by GetActiveSessionsCountAsync or by the
                // five-session limit.
                await db.StringSetAsync($"session:{sessionId}", JsonSerializer.Serialize(dbSession, JsonOptions), TimeSpan.FromHours(24));
            }
            
            return true;
        }

        _logger.LogWarning("Session {SessionId} not found or invalid", sessionId);
        return false;
    }

    public async Task InvalidateSessionAsync(Guid sessionId)
    {
        // The public entry point always logs the reason "unknown".
        await InvalidateSessionInternalAsync(sessionId, InvalidationReasonUnknown);
    }
    /// <summary>
    /// Redis removal runs even when no SQL row is found, so a session that exists only in the cache
    /// is still removed.
    /// </summary>
    private async Task InvalidateSessionInternalAsync(Guid sessionId, string reason)
    {
        // 1. Update SQL (Source of Truth)
        var session = await _dbContext.UserSessions.FindAsync(sessionId);
        if (session != null)
        {
            session.IsActive = false;
            session.LastActivityAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Session {SessionId} for user {UserId} marked inactive. Reason: {Reason}", sessionId, session.UserId, reason);
            
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Session invalidation stack for {SessionId}. Reason: {Reason}. Stack: {StackTrace}", sessionId, reason, Environment.StackTrace);
            }
        }

        // 2. Remove from Redis
        if (_redis != null)
        {
            var db = _redis.GetDatabase();
            var key = $"session:{sessionId}";

            // The user ID comes from the cached JSON to locate the set. If the key has already
            // expired, the set entry stays until InvalidateOldestSessionAsync prunes it.
            var sessionData = await db.StringGetAsync(key);
            if (sessionData.HasValue)
            {
                var cachedSession = JsonSerializer.Deserialize<UserSession>(sessionData.ToString());
                if (cachedSession != null)
                {
                    await db.SetRemoveAsync($"user_sessions:{cachedSession.UserId}", sessionId.ToString());
                }
            }

            await db.KeyDeleteAsync(key);
            _logger.LogInformation("Session {SessionId} removed from Redis", sessionId);
        }
    }

    /// <summary>
    /// Marks every active SQL session of the user inactive in a single SaveChanges, then deletes
    /// the Redis keys named in the set, then the keys of the SQL sessions just loaded, and finally
    /// the set itself.
    /// </summary>
    public async Task InvalidateAllUserSessionsAsync(Guid userId)
    {
        // 1. Update SQL (Source of Truth)
        _logger.LogInformation("InvalidateAllUserSessionsAsync called for user {UserId}. Reason: {Reason}", userId, InvalidationReasonUserLogout);
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("InvalidateAllUserSessionsAsync stack for user {UserId}. Reason: {Reason}. Stack: {StackTrace}", userId, InvalidationReasonUserLogout, Environment.StackTrace);
        }

        var sessions = await _dbContext.UserSessions
            .Where(s => s.UserId == userId && s.IsActive)
            .ToListAsync();

        foreach (var session in sessions)
        {
            session.IsActive = false;
            session.LastActivityAt = DateTime.UtcNow;
        }
        
        await _dbContext.SaveChangesAsync();
        _logger.LogInformation("Invalidated {Count} sessions in SQL for user {UserId}", sessions.Count, userId);

        // 2. Update Redis
        if (_redis != null)
        {
            var db = _redis.GetDatabase();

            // Get all session IDs from Redis
            var sessionIds = await db.SetMembersAsync($"user_sessions:{userId}");

            // Delete each session
            foreach (var sessionId in sessionIds)
            {
                await db.KeyDeleteAsync($"session:{sessionId}");
            }

            // Also delete cached copies of sessions loaded from SQL that are not in the set
            foreach (var session in sessions)
            {
                // Catches sessions that were re-cached by the SQL fallback in
                // ValidateSessionAsync, which are never added to the set.
                await db.KeyDeleteAsync($"session:{session.Id}");
            }

            // Delete the session set
            await db.KeyDeleteAsync($"user_sessions:{userId}");
            
            // The logged count is the size of the set, not the number of keys actually deleted.
            _logger.LogInformation("Cleared {Count} sessions from Redis for user {UserId}", sessionIds.Length, userId);
        }
    }

    /// <summary>
    /// Counts IDs in the Redis set, including stale IDs whose session key has already expired.
    /// </summary>
    public async Task<int> GetActiveSessionsCountAsync(Guid userId)
    {
        if (_redis == null)
        {
            // Without Redis, we don't have an easy way to count "logical" sessions 
            // unless we check the cache level. For simplicity, we return a safe 
            // default or rely on the caller to check SQL.
            return 1; 
        }

        var db = _redis.GetDatabase();
        return (int)await db.SetLengthAsync($"user_sessions:{userId}");
    }

    /// <summary>
    /// Because ValidateSessionAsync keeps extending the TTL, a key can still exist after its
    /// ExpiresAt has passed; these are the keys this method invalidates and counts.
    /// </summary>
    public async Task<int> CleanupExpiredSessionsAsync()
    {
        if (_redis == null)
        {
            return 0;
        }

        var db = _redis.GetDatabase();
        // Keys are enumerated only on the first endpoint returned, so keys held on any other
        // endpoint are not visited.
        var server = _redis.GetServer(_redis.GetEndPoints().First());

        var cleanedCount = 0;
        foreach (var key in server.Keys(pattern: "session:*"))
        {
            var sessionData = await db.StringGetAsync(key);
            if (sessionData.HasValue)
            {
                var session = JsonSerializer.Deserialize<UserSession>(sessionData.ToString());
                if (session != null && session.ExpiresAt < DateTime.UtcNow)
                {
                    // Each match updates SQL and deletes the key while the enumeration is still
                    // running.
                    await InvalidateSessionInternalAsync(session.Id, InvalidationReasonExpired);
                    cleanedCount++;
                }
            }
        }

        _logger.LogInformation("Cleaned up {Count} expired sessions", cleanedCount);

        return cleanedCount;
    }

    /// <summary>
    /// Picks the live session with the earliest CreatedAt. While looping, it collects set IDs whose
    /// session key is gone and removes them afterwards.
    /// </summary>
    private async Task InvalidateOldestSessionAsync(Guid userId)
    {
        if (_redis == null)
        {
            return;
        }

        var db = _redis.GetDatabase();
        var sessionIds = await db.SetMembersAsync($"user_sessions:{userId}");

        UserSession? oldestSession = null;
        var oldestTime = DateTime.MaxValue;
        var staleSessionIds = new List<RedisValue>();

        foreach (var sessionId in sessionIds)
        {
            var sessionData = await db.StringGetAsync($"session:{sessionId}");
            if (sessionData.HasValue)
            {
                var session = JsonSerializer.Deserialize<UserSession>(sessionData.ToString());
                // The strict comparison means the first of two equal CreatedAt values is kept, and
                // set member order is not defined.
                if (session != null && session.CreatedAt < oldestTime)
                {
                    oldestTime = session.CreatedAt;
                    oldestSession = session;
                }
            }
            else
            {
                // Session data is gone but ID is still in the set - mark for removal
                staleSessionIds.Add(sessionId);
            }
        }

        // Remove stale session IDs
        foreach (var sessionId in staleSessionIds)
        {
            await db.SetRemoveAsync($"user_sessions:{userId}", sessionId);
            _logger.LogDebug("Removed stale session {SessionId} from user {UserId} session set", sessionId, userId);
        }

        // When fewer than five live IDs remain after pruning, nothing is invalidated; the new
        // session is still added.
        if (oldestSession != null && sessionIds.Length - staleSessionIds.Count >= MaxSessionsPerUser)
        {
            await InvalidateSessionInternalAsync(oldestSession.Id, InvalidationReasonSessionLimitExceeded);
            _logger.LogInformation("Invalidated oldest session {SessionId} for user {UserId}", oldestSession.Id, userId);
        }
    }
}
