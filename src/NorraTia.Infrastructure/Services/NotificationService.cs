/*
 * Creates, reads and updates Notification rows through the application context and hands new ones
 * to the push service. Sending stamps the recipient's organization, saves, then broadcasts, so the
 * row exists before a push can mark it delivered and save again. Reads go through Visible, which
 * hides archived and expired rows. Single-row changes go through UpdateAsync, which loads by Id,
 * applies a change and saves. Each user's preferences, device tokens included, sit in one
 * non-deleted row found by FindPreferencesAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// In-app notifications as Notification rows, read by the notification screens; each new row is
/// handed on to the push service when the user's preferences allow push.
/// </summary>
public class NotificationService : INotificationService
{
    private readonly IApplicationDbContext _context;
    private readonly IPushNotificationService _pushNotificationService;

    public NotificationService(IApplicationDbContext context, IPushNotificationService pushNotificationService)
    {
        _context = context;
        _pushNotificationService = pushNotificationService;
    }

    public Task<Result<Notification>> SendSystemNotificationAsync(Guid userId, string title, string message, CancellationToken cancellationToken = default)
        => SendAsync(Notification.CreateSystemNotification(userId, title, message), cancellationToken);

    public Task<Result<Notification>> SendUserNotificationAsync(Guid userId, Guid senderId, string title, string message, NotificationType type,
        string entityType = null, Guid? entityId = null, CancellationToken cancellationToken = default)
        => SendAsync(Notification.CreateUserNotification(userId, senderId, title, message, type, entityType, entityId), cancellationToken);

    /// <summary>
    /// Duplicate user ids are collapsed, and each user costs one organization query. Every row is
    /// saved in one call before any push starts; each successful push then saves its own delivered
    /// flag.
    /// </summary>
    public async Task<Result> SendBulkNotificationAsync(List<Guid> userIds, string title, string message, NotificationType type, CancellationToken cancellationToken = default)
    {
        var notifications = new List<Notification>();
        foreach (var userId in userIds.Distinct())
        {
            var notification = Notification.CreateSystemNotification(userId, title, message);
            // Type is set after creation, replacing whatever the system factory gave it.
            notification.Type = type;
            notification.OrganizationId = await HomeOrganizationIdAsync(userId, cancellationToken);
            notifications.Add(notification);
        }
        _context.Notifications.AddRange(notifications);
        await _context.SaveChangesAsync(cancellationToken);

        // Pushes run one after another, each awaiting its push call before the next starts.
        foreach (var notification in notifications)
        {
            await BroadcastNotificationAsync(notification, cancellationToken);
        }
        return Result.Success();
    }

    /// <summary>
    /// pageNumber counts from 1: page 2 with size 20 skips the 20 newest visible rows. With
    /// includeRead false, only unread rows are returned.
    /// </summary>
    public async Task<Result<List<Notification>>> GetUserNotificationsAsync(Guid userId, bool includeRead = false, int pageNumber = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        var notifications = await Visible(userId)
            .Where(n => includeRead || !n.IsRead)
            .OrderByDescending(n => n.CreatedAt)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
        return Result<List<Notification>>.Success(notifications);
    }

    /// <summary>
    /// Archived and expired rows are left out, even when unread.
    /// </summary>
    public async Task<Result<int>> GetUnreadCountAsync(Guid userId, CancellationToken cancellationToken = default)
        => Result<int>.Success(await Visible(userId).CountAsync(n => !n.IsRead, cancellationToken));

    /// <summary>
    /// Read and unread rows alike, newest first.
    /// </summary>
    public async Task<Result<List<Notification>>> GetRecentNotificationsAsync(Guid userId, int count = 5, CancellationToken cancellationToken = default)
        => Result<List<Notification>>.Success(await Visible(userId)
            .OrderByDescending(n => n.CreatedAt)
            .Take(count)
            .ToListAsync(cancellationToken));

    public Task<Result> MarkAsReadAsync(Guid notificationId, CancellationToken cancellationToken = default)
        => UpdateAsync(notificationId, n => n.MarkAsRead(), cancellationToken);

    public async Task<Result> MarkAllAsReadAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Unlike the reads, this query does not go through Visible, so archived and expired unread
        // rows are marked too.
        var unread = await _context.Notifications
            .Where(n => n.UserId == userId && !n.IsRead)
            .ToListAsync(cancellationToken);
        unread.ForEach(n => n.MarkAsRead());
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public Task<Result> ArchiveNotificationAsync(Guid notificationId, CancellationToken cancellationToken = default)
        => UpdateAsync(notificationId, n => n.Archive(), cancellationToken);

    /// <summary>
    /// The row is removed inside the change and deleted by UpdateAsync's save.
    /// </summary>
    public Task<Result> DeleteNotificationAsync(Guid notificationId, CancellationToken cancellationToken = default)
        => UpdateAsync(notificationId, n => _context.Notifications.Remove(n), cancellationToken);

    /// <summary>
    /// Dismissing reads and archives the notification without recording a response.
    /// </summary>
    public Task<Result> DismissNotificationAsync(Guid notificationId, CancellationToken cancellationToken = default)
        => UpdateAsync(notificationId, n => { n.MarkAsRead(); n.Archive(); }, cancellationToken);

    /// <summary>
    /// Records the response in the notification's Metadata ("response") and marks it read; the
    /// invitation, offer or transfer it points at is answered through that subsystem's own command.
    /// </summary>
    public Task<Result> AcceptNotificationActionAsync(Guid notificationId, CancellationToken cancellationToken = default)
        => RespondAsync(notificationId, "accepted", cancellationToken);

    public Task<Result> RespondToEventAsync(Guid notificationId, string response, CancellationToken cancellationToken = default)
        => RespondAsync(notificationId, response, cancellationToken);

    /// <summary>
    /// Stores declined under response; like accept, it changes only this notification.
    /// </summary>
    public Task<Result> DeclineOfferAsync(Guid notificationId, CancellationToken cancellationToken = default)
        => RespondAsync(notificationId, "declined", cancellationToken);

    /// <summary>
    /// A user who never saved preferences gets the defaults (not stored).
    /// </summary>
    public async Task<Result<NotificationPreferences>> GetPreferencesAsync(Guid userId, CancellationToken cancellationToken = default)
        => Result<NotificationPreferences>.Success(
            await FindPreferencesAsync(userId, cancellationToken) ?? NotificationPreferences.CreateDefault(userId));

    /// <summary>
    /// Saving replaces the stored settings wholesale; a user with no row gets the passed object
    /// inserted, with only UserId set.
    /// </summary>
    public async Task<Result> UpdatePreferencesAsync(Guid userId, NotificationPreferences preferences, CancellationToken cancellationToken = default)
    {
        var existing = await FindPreferencesAsync(userId, cancellationToken);
        // UserId is overwritten with the argument, whatever the object carried.
        preferences.UserId = userId;
        if (existing is null)
        {
            _context.NotificationPreferences.Add(preferences);
        }
        else
        {
            // The stored row keeps its identity, owner and creation stamp; every setting is taken over.
            preferences.OverrideId(existing.Id, existing.PublicId);
            preferences.OrganizationId = existing.OrganizationId;
            preferences.CreatedAt = existing.CreatedAt;
            preferences.CreatedBy = existing.CreatedBy;
            // SetValues copies every property of the incoming object onto the tracked row. The
            // kept fields are copied into that object first; otherwise they would be overwritten
            // with its values.
            _context.Entry(existing).CurrentValues.SetValues(preferences);
        }
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Device tokens are kept in the preferences' DeviceTokens as a JSON array of {token, platform}.
    /// </summary>
    public async Task<Result> RegisterDeviceTokenAsync(Guid userId, string deviceToken, string platform, CancellationToken cancellationToken = default)
    {
        var preferences = await FindPreferencesAsync(userId, cancellationToken);
        if (preferences is null)
        {
            // A user without preferences gets a default row, added here and saved together with
            // the token below.
            preferences = NotificationPreferences.CreateDefault(userId);
            _context.NotificationPreferences.Add(preferences);
        }
        var tokens = ReadDeviceTokens(preferences);
        // Removing before adding keeps one entry per token; re-registering a token with another
        // platform replaces it and moves it to the end.
        tokens.RemoveAll(t => t.Token == deviceToken);
        tokens.Add(new DeviceToken(deviceToken, platform));
        preferences.DeviceTokens = JsonSerializer.Serialize(tokens);
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result> UnregisterDeviceTokenAsync(Guid userId, string deviceToken, CancellationToken cancellationToken = default)
    {
        var preferences = await FindPreferencesAsync(userId, cancellationToken);
        if (preferences is null)
        {
            // Nothing stored means nothing to remove, and no row is created.
            return Result.Success();
        }
        var tokens = ReadDeviceTokens(preferences);
        tokens.RemoveAll(t => t.Token == deviceToken);
        preferences.DeviceTokens = JsonSerializer.Serialize(tokens);
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Pushes the notification to the user's devices unless the user turned notifications or push
    /// off; a notification that reached a device is marked push-delivered.
    /// </summary>
    public async Task<Result> BroadcastNotificationAsync(Notification notification, CancellationToken cancellationToken = default)
    {
        var preferences = await FindPreferencesAsync(notification.UserId, cancellationToken);
        // A user with no preferences row is pushed to; only a saved row can turn push off.
        if (preferences is not null && (!preferences.EnableNotifications || !preferences.EnablePushNotifications))
        {
            return Result.Success();
        }
        // A push that reports false leaves the row unmarked, and the result is still success.
        if (await _pushNotificationService.SendPushNotificationAsync(
                notification.UserId, notification.Title, notification.Message, notification.ActionUrl, cancellationToken))
        {
            notification.MarkPushDelivered();
            await _context.SaveChangesAsync(cancellationToken);
        }
        return Result.Success();
    }

    private async Task<Result<Notification>> SendAsync(Notification notification, CancellationToken cancellationToken)
    {
        notification.OrganizationId = await HomeOrganizationIdAsync(notification.UserId, cancellationToken);
        _context.Notifications.Add(notification);
        await _context.SaveChangesAsync(cancellationToken);
        // The broadcast's result is not checked; the saved row is returned either way.
        await BroadcastNotificationAsync(notification, cancellationToken);
        return Result<Notification>.Success(notification);
    }

    /// <summary>
    /// The organization the user reads notifications in: the home membership, else the primary one.
    /// Guid.Empty (no membership) leaves the row to the context's current tenant.
    /// </summary>
    private Task<Guid> HomeOrganizationIdAsync(Guid userId, CancellationToken cancellationToken)
        => _context.OrganizationMemberships
            .Where(m => m.UserId == userId && m.DeletedAt == null)
            .OrderByDescending(m => m.IsHomeOrganization)
            .ThenByDescending(m => m.IsPrimary)
            .Select(m => m.OrganizationId)
            .FirstOrDefaultAsync(cancellationToken);

    private IQueryable<Notification> Visible(Guid userId)
    {
        // The clock is read once, so the query compares against a single value; a row that expires
        // at exactly that instant is hidden.
        var now = DateTime.UtcNow;
        return _context.Notifications.Where(n => n.UserId == userId && !n.IsArchived && (n.ExpiresAt == null || n.ExpiresAt > now));
    }

    private async Task<Result> UpdateAsync(Guid notificationId, Action<Notification> change, CancellationToken cancellationToken)
    {
        // Found by Id alone; a missing row returns a failure without saving.
        var notification = await _context.Notifications.FirstOrDefaultAsync(n => n.Id == notificationId, cancellationToken);
        if (notification is null)
        {
            return Result.Failure("Notification not found");
        }
        // The change may edit or remove the tracked row, and the following save writes either.
        change(notification);
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    private Task<Result> RespondAsync(Guid notificationId, string response, CancellationToken cancellationToken)
        => UpdateAsync(notificationId, n =>
        {
            // Existing metadata is parsed as a JSON object and kept; only the response key is set.
            // For example, {"offerId":"x"} becomes {"offerId":"x","response":"accepted"}.
            var metadata = string.IsNullOrEmpty(n.Metadata) ? new JsonObject() : JsonNode.Parse(n.Metadata)!.AsObject();
            metadata["response"] = response;
            n.Metadata = metadata.ToJsonString();
            n.MarkAsRead();
        }, cancellationToken);

    /// <summary>
    /// Soft-deleted rows are excluded here, so every preference path ignores them.
    /// </summary>
    private Task<NotificationPreferences?> FindPreferencesAsync(Guid userId, CancellationToken cancellationToken)
        => _context.NotificationPreferences.FirstOrDefaultAsync(p => p.UserId == userId && p.DeletedAt == null, cancellationToken);

    /// <summary>
    /// An empty column and a JSON null both yield an empty list.
    /// </summary>
    private static List<DeviceToken> ReadDeviceTokens(NotificationPreferences preferences)
        => string.IsNullOrEmpty(preferences.DeviceTokens)
            ? new List<DeviceToken>()
            : JsonSerializer.Deserialize<List<DeviceToken>>(preferences.DeviceTokens) ?? new List<DeviceToken>();

    /// <summary>
    /// One registered device: its token and the platform named at registration.
    /// </summary>
    private sealed record DeviceToken(string Token, string Platform);
}
