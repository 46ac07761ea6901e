/*
 * Delivers Web Push notifications to users' stored browser subscriptions, signing each request
 * with the VAPID keys from configuration. SendPushNotificationAsync loads a user's active
 * subscriptions, deactivates expired ones instead of sending to them, posts a JSON payload to the
 * rest, and deactivates any that the push service reports as gone. All of those entity changes are
 * written by a single SaveChangesAsync after the loop. The bulk method calls the single-user
 * method once per user in turn, and the cleanup method deactivates expired subscriptions in one
 * batch.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Configuration;
using WebPush;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of push notification service using Web Push API.
/// </summary>
public class PushNotificationService : IPushNotificationService
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<PushNotificationService> _logger;
    private readonly VapidOptions _vapidOptions;
    /// <summary>
    /// One client is created per service instance and reused for every send this instance makes.
    /// </summary>
    private readonly WebPushClient _webPushClient;

    public PushNotificationService(
        IApplicationDbContext context,
        ILogger<PushNotificationService> logger,
        IOptions<VapidOptions> vapidOptions)
    {
        _context = context;
        _logger = logger;
        _vapidOptions = vapidOptions.Value;
        _webPushClient = new WebPushClient();
    }

    /// <summary>
    /// Sends a push notification to a specific user.
    /// </summary>
    public async Task<bool> SendPushNotificationAsync(
        Guid userId,
        string title,
        string body,
        string? url = null,
        CancellationToken cancellationToken = default)
    {
        // Get all active subscriptions for the user
        var subscriptions = await _context.PushSubscriptions
            .Where(ps => ps.UserId == userId && ps.IsActive)
            .ToListAsync(cancellationToken);
        
        // This check comes before the VAPID check, so a user with no subscriptions produces only a
        // debug entry, not the configuration warning.
        if (!subscriptions.Any())
        {
            _logger.LogDebug("No active push subscriptions found for user {UserId}", userId);
            return false;
        }
        
        // Check if VAPID configuration is valid
        if (!_vapidOptions.IsValid)
        {
            // Returning here leaves the loaded subscriptions untouched, so expired ones are not
            // deactivated while the configuration is invalid.
            _logger.LogWarning("VAPID configuration is not valid. Push notifications are disabled.");
            return false;
        }
        
        var vapidDetails = new VapidDetails(
            _vapidOptions.Subject,
            _vapidOptions.PublicKey,
            _vapidOptions.PrivateKey
        );
        
        // Send notification to each active subscription
        var successCount = 0;
        // Subscriptions are sent one after another, and each failure is caught inside the loop so
        // one bad endpoint does not stop delivery to the user's other devices.
        foreach (var subscription in subscriptions)
        {
            try
            {
                // Check if subscription is expired
                if (subscription.IsExpired())
                {
                    _logger.LogDebug("Skipping expired subscription {SubscriptionId} for user {UserId}", 
                        subscription.Id, userId);
                    // Deactivate only changes the tracked entity, and the save after the loop
                    // persists it. An expired subscription never counts toward success.
                    subscription.Deactivate();
                    continue;
                }
                
                // Create push subscription object
                var pushSubscription = new WebPush.PushSubscription(
                    subscription.Endpoint,
                    subscription.P256dh,
                    subscription.Auth
                );
                
                // Create notification payload
                var payload = JsonSerializer.Serialize(new
                {
                    title = title,
                    body = body,
                    url = url ?? "/app/dashboard",
                    icon = "/images/icon.png",
                    badge = "/images/badge.png"
                });
                
                // Send notification
                await _webPushClient.SendNotificationAsync(pushSubscription, payload, vapidDetails);
                
                _logger.LogInformation("Push notification sent to user {UserId} via endpoint {Endpoint}", 
                    userId, subscription.Endpoint);

                // Update last used timestamp
                subscription.UpdateLastUsed();
                // Counts subscriptions, not users. The user has been reached if any one of their
                // devices accepted the message.
                successCount++;
            }
            catch (WebPushException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Gone || 
                                              ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Subscription is no longer valid (user unsubscribed or uninstalled app)
                _logger.LogInformation("Push subscription {SubscriptionId} for user {UserId} is no longer valid (HTTP {StatusCode}). Deactivating.", 
                    subscription.Id, userId, (int)ex.StatusCode);
                // A 404 or 410 response means the endpoint no longer accepts messages, so the
                // subscription is deactivated and skipped by later sends.
                subscription.Deactivate();
            }
            catch (WebPushException ex)
            {
                // Any other push-service status leaves the subscription active, so it is tried
                // again on the next send.
                _logger.LogError(ex, "WebPush error sending notification to subscription {SubscriptionId} for user {UserId}. Status: {StatusCode}", 
                    subscription.Id, userId, (int)ex.StatusCode);
                // Continue with other subscriptions
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send push notification to subscription {SubscriptionId} for user {UserId}", 
                    subscription.Id, userId);
                // Continue with other subscriptions
            }
        }
        
        // Save any changes (updated LastUsedAt or deactivated subscriptions)
        await _context.SaveChangesAsync(cancellationToken);
        
        // For example, with three subscriptions where one is expired, one returns 410 and one
        // succeeds, successCount is 1 and the method returns true.
        return successCount > 0;
    }

    /// <summary>
    /// Sends push notifications to multiple users.
    /// </summary>
    public async Task<int> SendBulkPushNotificationsAsync(
        IEnumerable<Guid> userIds,
        string title,
        string body,
        string? url = null,
        CancellationToken cancellationToken = default)
    {
        // Counts users for whom at least one device accepted the message, not the number of
        // individual deliveries.
        var successCount = 0;
        
        foreach (var userId in userIds)
        {
            // Each awaited call runs its own query and SaveChangesAsync, so users are processed
            // strictly in sequence.
            if (await SendPushNotificationAsync(userId, title, body, url, cancellationToken))
            {
                successCount++;
            }
        }

        // Count() enumerates userIds a second time, after the loop has already consumed it.
        _logger.LogInformation("Bulk push notification sent to {SuccessCount} users out of {TotalUsers} requested", 
            successCount, userIds.Count());

        return successCount;
    }

    /// <summary>
    /// Cleans up expired push subscriptions.
    /// </summary>
    public async Task CleanupExpiredSubscriptionsAsync(CancellationToken cancellationToken = default)
    {
        // Only subscriptions that are still active are loaded, so ones already deactivated by a
        // send are not counted again.
        var expiredSubscriptions = await _context.PushSubscriptions
            .Where(ps => ps.IsActive && ps.ExpiresAt < DateTime.UtcNow)
            .ToListAsync(cancellationToken);

        if (!expiredSubscriptions.Any())
        {
            _logger.LogDebug("No expired push subscriptions found to clean up");
            // Returning early skips the save when there is nothing to change.
            return;
        }

        foreach (var subscription in expiredSubscriptions)
        {
            subscription.Deactivate();
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Cleaned up {Count} expired push subscriptions", expiredSubscriptions.Count);
    }

    /// <summary>
    /// Checks if a user has any active push subscriptions.
    /// </summary>
    public async Task<bool> HasActivePushSubscriptionAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Only IsActive is checked, so a subscription past its expiry still counts until a send or
        // cleanup deactivates it.
        return await _context.PushSubscriptions
            .AnyAsync(ps => ps.UserId == userId && ps.IsActive, cancellationToken);
    }
}
