/*
 * Keeps announcement-style messages in the database and serves the currently visible ones to
 * readers. Active lists are filtered by `IsActive`, by `DeletedAt` and by an optional start/expiry
 * window. Banner and feed lists are held in the memory cache for five minutes, and every write
 * that changes visible content clears those entries afterwards. Per-message view, dismiss and
 * click counters live on the entity. Per-user dismissals and the dismiss rate limit exist only as
 * memory-cache entries. An admin path fans an active message out as one `Notification` row per
 * targeted user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing system messages (bulletins, notifications, announcements).
/// </summary>
public class SystemMessageService : ISystemMessageService
{
    private readonly IApplicationDbContext _context;
    private readonly IMemoryCache _cache;
    private readonly ILogger<SystemMessageService> _logger;

    /// <summary>
    /// The feed key is a prefix. Each distinct `limit` gets its own entry by appending ":" and the
    /// number.
    /// </summary>
    private const string BannerAlertsCacheKey = "SystemMessages:BannerAlerts";
    private const string FeedBulletinsCacheKey = "SystemMessages:FeedBulletins";
    /// <summary>
    /// Applied as an absolute expiry when each list is cached. A cleared entry is rebuilt on the
    /// next read.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    public SystemMessageService(
        IApplicationDbContext context,
        IMemoryCache cache,
        ILogger<SystemMessageService> logger)
    {
        _context = context;
        _cache = cache;
        _logger = logger;
    }

    #region Query Operations

    /// <summary>
    /// Returns the banner alerts visible right now, with at most one database query per five-minute
    /// cache lifetime.
    /// </summary>
    public async Task<IReadOnlyList<SystemMessage>> GetActiveBannerAlertsAsync(CancellationToken cancellationToken = default)
    {
        // A cached null counts as a miss, so the query runs again rather than returning null.
        if (_cache.TryGetValue(BannerAlertsCacheKey, out IReadOnlyList<SystemMessage>? cached) && cached != null)
        {
            return cached;
        }

        // `now` is captured once so every row in the query is tested against the same instant.
        // `StartsAt` is inclusive and `ExpiresAt` is exclusive.
        var now = DateTime.UtcNow;

        var messages = await _context.SystemMessages
            .IgnoreQueryFilters()
            .Where(m => m.IsActive &&
                        m.DeletedAt == null &&
                        m.DisplayType == SystemMessageDisplay.BannerAlert &&
                        (m.StartsAt == null || m.StartsAt <= now) &&
                        (m.ExpiresAt == null || m.ExpiresAt > now))
            .OrderBy(m => m.Priority) // Emergency (0) first
            .ThenByDescending(m => m.CreatedAt) // Newest first within priority
            .ToListAsync(cancellationToken);

        // The cached list is the same instance handed to callers. Readers share it until it
        // expires or `InvalidateCache` removes it.
        _cache.Set<IReadOnlyList<SystemMessage>>(BannerAlertsCacheKey, messages, CacheDuration);
        return messages;
    }

    /// <summary>
    /// Same visibility filter and ordering as the banner query, trimmed to `limit` rows after
    /// sorting.
    /// </summary>
    public async Task<IReadOnlyList<SystemMessage>> GetActiveFeedBulletinsAsync(int limit = 5, CancellationToken cancellationToken = default)
    {
        // For example, a limit of 5 gives the key "SystemMessages:FeedBulletins:5", so results for
        // different limits never overwrite each other.
        var cacheKey = $"{FeedBulletinsCacheKey}:{limit}";
        if (_cache.TryGetValue(cacheKey, out IReadOnlyList<SystemMessage>? cached) && cached != null)
        {
            return cached;
        }

        var now = DateTime.UtcNow;

        var messages = await _context.SystemMessages
            .IgnoreQueryFilters()
            .Where(m => m.IsActive &&
                        m.DeletedAt == null &&
                        m.DisplayType == SystemMessageDisplay.FeedBulletin &&
                        (m.StartsAt == null || m.StartsAt <= now) &&
                        (m.ExpiresAt == null || m.ExpiresAt > now))
            .OrderBy(m => m.Priority)
            .ThenByDescending(m => m.CreatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);

        // `InvalidateCache` removes only the keys for limits 5 and 10. A list cached for any other
        // limit stays until its five-minute expiry.
        _cache.Set<IReadOnlyList<SystemMessage>>(cacheKey, messages, CacheDuration);
        return messages;
    }

    /// <summary>
    /// Not cached, so each call queries the database. Ordering is by creation time alone, with
    /// priority not considered.
    /// </summary>
    public async Task<IReadOnlyList<SystemMessage>> GetActivePromotionalAsync(int limit = 10, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        return await _context.SystemMessages
            .IgnoreQueryFilters()
            .Where(m => m.IsActive &&
                        m.DeletedAt == null &&
                        m.DisplayType == SystemMessageDisplay.PromotionalHighlight &&
                        (m.StartsAt == null || m.StartsAt <= now) &&
                        (m.ExpiresAt == null || m.ExpiresAt > now))
            .OrderByDescending(m => m.CreatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Filters on `MessageType` rather than display type and returns every match without a row
    /// limit. Each call hits the database.
    /// </summary>
    public async Task<IReadOnlyList<SystemMessage>> GetActiveByTypeAsync(SystemMessageType type, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        return await _context.SystemMessages
            .IgnoreQueryFilters()
            .Where(m => m.IsActive &&
                        m.DeletedAt == null &&
                        m.MessageType == type &&
                        (m.StartsAt == null || m.StartsAt <= now) &&
                        (m.ExpiresAt == null || m.ExpiresAt > now))
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// `IgnoreQueryFilters` lifts any global filters, so the soft-delete test is written out here.
    /// Inactive or out-of-window messages are still returned. The update, tracking and notification
    /// methods all load their entity through this method.
    /// </summary>
    public async Task<SystemMessage?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.SystemMessages
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(m => m.Id == id && m.DeletedAt == null, cancellationToken);
    }

    #endregion

    #region Create Operations

    /// <summary>
    /// Entity construction and its rules are left to `SystemMessage.Create`. This method persists
    /// the result, clears cached lists and logs.
    /// </summary>
    public async Task<SystemMessage> CreateAsync(
        string title,
        string content,
        SystemMessageType messageType,
        SystemMessageDisplay displayType,
        SystemMessagePriority priority,
        Guid createdByUserId,
        CancellationToken cancellationToken = default)
    {
        var message = SystemMessage.Create(title, content, messageType, displayType, priority, createdByUserId);

        await _context.SystemMessages.AddAsync(message, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        // Cleared after the save, so the next banner or feed read rebuilds its list from stored
        // rows that include the new message.
        InvalidateCache();
        _logger.LogInformation("Created system message {MessageId}: {Title} (Type: {Type})",
            message.Id, title, messageType);

        return message;
    }

    /// <summary>
    /// Logged at warning level, unlike the other create paths, so it stands out in logs.
    /// </summary>
    public async Task<SystemMessage> CreateEmergencyAsync(
        string title,
        string content,
        Guid createdByUserId,
        CancellationToken cancellationToken = default)
    {
        var message = SystemMessage.CreateEmergency(title, content, createdByUserId);

        await _context.SystemMessages.AddAsync(message, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogWarning("Created EMERGENCY system message {MessageId}: {Title}", message.Id, title);

        return message;
    }

    /// <summary>
    /// `startsAt` and `endsAt` go to the entity factory, which decides how they map onto the
    /// visibility window.
    /// </summary>
    public async Task<SystemMessage> CreateMaintenanceAsync(
        string title,
        string content,
        DateTime startsAt,
        DateTime endsAt,
        Guid createdByUserId,
        CancellationToken cancellationToken = default)
    {
        var message = SystemMessage.CreateMaintenance(title, content, startsAt, endsAt, createdByUserId);

        await _context.SystemMessages.AddAsync(message, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogInformation("Created maintenance notification {MessageId}: {Title} ({StartsAt} - {EndsAt})",
            message.Id, title, startsAt, endsAt);

        return message;
    }

    /// <summary>
    /// The version string takes the place of a title in the factory call and in the log message.
    /// </summary>
    public async Task<SystemMessage> CreateReleaseAsync(
        string version,
        string content,
        string? releaseNotesUrl,
        Guid createdByUserId,
        CancellationToken cancellationToken = default)
    {
        var message = SystemMessage.CreateRelease(version, content, releaseNotesUrl, createdByUserId);

        await _context.SystemMessages.AddAsync(message, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogInformation("Created release announcement {MessageId}: {Version}", message.Id, version);

        return message;
    }

    #endregion

    #region Update Operations

    /// <summary>
    /// Null arguments are passed straight to `Update`. How a null field is treated is up to the
    /// entity.
    /// </summary>
    public async Task<SystemMessage> UpdateAsync(
        Guid id,
        string? title,
        string? content,
        string? summary,
        CancellationToken cancellationToken = default)
    {
        // A missing or soft-deleted id throws `InvalidOperationException`, which callers see
        // instead of a null result.
        var message = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"System message {id} not found");

        message.Update(title, content, summary);

        await _context.SaveChangesAsync(cancellationToken);
        InvalidateCache();

        return message;
    }

    /// <summary>
    /// Activation alone does not change `StartsAt` or `ExpiresAt`, so a message outside its window
    /// stays hidden from the active queries.
    /// </summary>
    public async Task ActivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var message = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"System message {id} not found");

        message.Activate();

        await _context.SaveChangesAsync(cancellationToken);
        InvalidateCache();

        _logger.LogInformation("Activated system message {MessageId}", id);
    }

    public async Task DeactivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var message = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"System message {id} not found");

        message.Deactivate();

        await _context.SaveChangesAsync(cancellationToken);
        InvalidateCache();

        _logger.LogInformation("Deactivated system message {MessageId}", id);
    }

    /// <summary>
    /// Soft delete: the row stays in the table, but `GetByIdAsync` and every query here skip it
    /// afterwards. Later update, activate or delete calls for the same id therefore throw.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var message = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"System message {id} not found");

        // Deactivating as well as stamping `DeletedAt` means an `IsActive` check alone also
        // excludes the row.
        message.Deactivate();
        message.DeletedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);
        InvalidateCache();

        _logger.LogInformation("Deleted system message {MessageId}", id);
    }

    #endregion

    #region Tracking Operations

    /// <summary>
    /// Unknown or deleted ids are ignored silently. Counter changes do not clear the cache, so
    /// cached lists can show stale counts for up to five minutes.
    /// </summary>
    public async Task RecordViewAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var message = await GetByIdAsync(messageId, cancellationToken);
        if (message != null)
        {
            message.RecordView();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task RecordDismissAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var message = await GetByIdAsync(messageId, cancellationToken);
        if (message != null)
        {
            message.RecordDismiss();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task RecordActionClickAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var message = await GetByIdAsync(messageId, cancellationToken);
        if (message != null)
        {
            message.RecordActionClick();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Reads the key that `CanDismissAsync` writes. The answer reflects only this process's memory
    /// and lasts 24 hours from the dismissal.
    /// </summary>
    public Task<bool> IsMessageDismissedAsync(Guid messageId, Guid userId, CancellationToken cancellationToken = default)
    {
        // Per-user dismissals are tracked in the cache only
        var dismissedKey = $"SystemMessages:Dismissed:{userId}:{messageId}";
        // Only the key's presence matters here. The stored value is not read.
        return Task.FromResult(_cache.TryGetValue(dismissedKey, out _));
    }

    #endregion

    #region Admin Operations

    /// <summary>
    /// Admin listing includes inactive and out-of-window messages, newest first. `skip` and `take`
    /// page through the rows.
    /// </summary>
    public async Task<IReadOnlyList<SystemMessage>> GetAllForAdminAsync(int skip = 0, int take = 50, CancellationToken cancellationToken = default)
    {
        return await _context.SystemMessages
            .IgnoreQueryFilters()
            .Where(m => m.DeletedAt == null)
            .OrderByDescending(m => m.CreatedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Loads every non-deleted message into memory once, then computes all figures from that single
    /// list.
    /// </summary>
    public async Task<SystemMessageStats> GetStatsAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var allMessages = await _context.SystemMessages
            .IgnoreQueryFilters()
            .Where(m => m.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Same activity test as the list queries, applied in memory. Views, dismissals and clicks
        // below are summed over all non-deleted messages, active or not.
        var activeMessages = allMessages.Where(m => m.IsActive &&
                                                    (m.StartsAt == null || m.StartsAt <= now) &&
                                                    (m.ExpiresAt == null || m.ExpiresAt > now)).ToList();

        return new SystemMessageStats
        {
            TotalMessages = allMessages.Count,
            ActiveMessages = activeMessages.Count,
            BannerAlerts = activeMessages.Count(m => m.DisplayType == SystemMessageDisplay.BannerAlert),
            FeedBulletins = activeMessages.Count(m => m.DisplayType == SystemMessageDisplay.FeedBulletin),
            TotalViews = allMessages.Sum(m => m.ViewCount),
            TotalDismissals = allMessages.Sum(m => m.DismissCount),
            TotalActionClicks = allMessages.Sum(m => m.ActionClickCount)
        };
    }

    /// <summary>
    /// Returns the number of notifications created, and 0 when the message is missing, deleted or
    /// inactive. Only `IsActive` is checked here, not the start/expiry window. Users must have a
    /// confirmed email.
    /// </summary>
    public async Task<int> SendNotificationsAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var message = await GetByIdAsync(messageId, cancellationToken);
        // Logs a warning on this early return rather than throwing.
        if (message == null || !message.IsActive)
        {
            _logger.LogWarning("Cannot send notifications for message {MessageId}: not found or inactive", messageId);
            return 0;
        }

        // Build query based on targeting
        var usersQuery = _context.Users.Where(u => u.EmailConfirmed);

        // Filter by tiers if specified
        if (!string.IsNullOrEmpty(message.TargetTiers))
        {
            // `TargetTiers` holds a JSON array of plan names. A JSON "null" becomes an empty list,
            // which leaves the tier filter unapplied.
            var tiers = System.Text.Json.JsonSerializer.Deserialize<List<string>>(message.TargetTiers) ?? new List<string>();
            if (tiers.Any())
            {
                var orgIds = await _context.OrganizationSubscriptions
                    .Where(os => os.DeletedAt == null && tiers.Contains(os.Plan.Name))
                    .Select(os => os.OrganizationId)
                    .ToListAsync(cancellationToken);

                var memberUserIds = await _context.OrganizationMemberships
                    .Where(om => orgIds.Contains(om.OrganizationId) && om.DeletedAt == null)
                    .Select(om => om.UserId)
                    .ToListAsync(cancellationToken);

                // The tier filter narrows users to members of organizations whose non-deleted
                // subscription plan name is in the list.
                usersQuery = usersQuery.Where(u => memberUserIds.Contains(u.Id));
            }
        }

        // Filter by organizations if specified
        if (!string.IsNullOrEmpty(message.TargetOrganizations))
        {
            // `TargetOrganizations` holds a JSON array of organization ids, handled the same way
            // as the tiers.
            var orgIds = System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(message.TargetOrganizations) ?? new List<Guid>();
            if (orgIds.Any())
            {
                var memberUserIds = await _context.OrganizationMemberships
                    .Where(om => orgIds.Contains(om.OrganizationId) && om.DeletedAt == null)
                    .Select(om => om.UserId)
                    .ToListAsync(cancellationToken);

                // Chained `Where` calls combine both filters. When tiers and organizations are
                // both set, a user must match both.
                usersQuery = usersQuery.Where(u => memberUserIds.Contains(u.Id));
            }
        }

        // A single query returns the final id list, and one notification is built per id.
        var targetUserIds = await usersQuery.Select(u => u.Id).ToListAsync(cancellationToken);
        var notificationCount = 0;

        foreach (var userId in targetUserIds)
        {
            // When there is no summary, long content is cut. For example, 250 characters of
            // content become the first 200 followed by "...", 203 characters in total. Content of
            // exactly 200 characters is kept whole.
            var summary = message.Summary ?? (message.Content.Length > 200
                ? message.Content.Substring(0, 200) + "..."
                : message.Content);

            // Priority sets both the notification type and its urgency: Emergency maps to
            // Critical, Maintenance maps to High, and anything else maps to Medium with the
            // general bulletin type.
            var notification = new Notification
            {
                UserId = userId,
                Title = message.Title,
                Message = summary,
                Type = message.Priority switch
                {
                    SystemMessagePriority.Emergency => NotificationType.BulletinEmergency,
                    SystemMessagePriority.Maintenance => NotificationType.BulletinMaintenance,
                    _ => NotificationType.BulletinGeneral
                },
                Category = NotificationCategory.System,
                Priority = message.Priority switch
                {
                    SystemMessagePriority.Emergency => NotificationPriority.Critical,
                    SystemMessagePriority.Maintenance => NotificationPriority.High,
                    _ => NotificationPriority.Medium
                },
                ActionUrl = message.ActionUrl,
                EntityType = "SystemMessage",
                EntityId = message.Id,
                CreatedAt = DateTime.UtcNow
            };

            await _context.Notifications.AddAsync(notification, cancellationToken);
            notificationCount++;
        }

        // All notifications are written in one save after the loop. This save runs even when no
        // users matched, in which case the method returns 0.
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Sent {Count} notifications for system message {MessageId}", notificationCount, messageId);

        return notificationCount;
    }

    /// <summary>
    /// Deactivates messages whose expiry has passed and returns how many were changed. The cache is
    /// cleared only when at least one message changed.
    /// </summary>
    public async Task<int> ExpireOldMessagesAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // `ExpiresAt <= now` is the exact complement of the active queries' `ExpiresAt > now`, so
        // each message is either shown or expired, never both. Messages with no expiry are never
        // picked up.
        var expiredMessages = await _context.SystemMessages
            .IgnoreQueryFilters()
            .Where(m => m.IsActive &&
                        m.DeletedAt == null &&
                        m.ExpiresAt != null &&
                        m.ExpiresAt <= now)
            .ToListAsync(cancellationToken);

        foreach (var message in expiredMessages)
        {
            message.Deactivate();
            _logger.LogInformation("Auto-expired system message {MessageId}: {Title}", message.Id, message.Title);
        }

        // With nothing expired, the save and the cache clear are both skipped.
        if (expiredMessages.Any())
        {
            await _context.SaveChangesAsync(cancellationToken);
            InvalidateCache();
        }

        return expiredMessages.Count;
    }

    #endregion

    #region Dismissal Operations

    /// <summary>
    /// Returns false when the user already dismissed the message or has reached the rate limit.
    /// Otherwise it records both the dismissal and the attempt, so calling it is itself the act of
    /// dismissing.
    /// </summary>
    public Task<bool> CanDismissAsync(Guid messageId, Guid userId, CancellationToken cancellationToken = default)
    {
        // Check if user has already dismissed this message
        var dismissedKey = $"SystemMessages:Dismissed:{userId}:{messageId}";
        // A repeat dismissal is refused before the rate counter is touched, so repeats do not use
        // up the allowance.
        if (_cache.TryGetValue(dismissedKey, out _))
        {
            return Task.FromResult(false);
        }

        // Check rate limit (max 10 dismissals per minute per user)
        var rateLimitKey = $"SystemMessages:DismissRateLimit:{userId}";
        // A missing counter leaves `count` at 0, so the first allowed dismissal stores 1. The
        // tenth stores 10, and the eleventh is then refused. Each allowed call re-sets the counter
        // with a fresh one-minute expiry, so the minute counts from the latest dismissal.
        if (_cache.TryGetValue<int>(rateLimitKey, out var count) && count >= 10)
        {
            _logger.LogWarning("User {UserId} hit dismiss rate limit", userId);
            return Task.FromResult(false);
        }

        // Increment rate limit counter
        _cache.Set(rateLimitKey, count + 1, TimeSpan.FromMinutes(1));

        // Mark as dismissed (24 hour cache)
        _cache.Set(dismissedKey, true, TimeSpan.FromHours(24));

        return Task.FromResult(true);
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Called after writes that change which messages are visible. Promotional and by-type results
    /// are never cached, so they need no clearing.
    /// </summary>
    private void InvalidateCache()
    {
        _cache.Remove(BannerAlertsCacheKey);
        // Removes only the feed entries for limits 5 and 10. Entries for other limits remain until
        // `CacheDuration` ends.
        _cache.Remove(FeedBulletinsCacheKey + ":5");
        _cache.Remove(FeedBulletinsCacheKey + ":10");
    }

    #endregion
}
