using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Push delivery to the devices of users who hold an active subscription.
/// </summary>
public interface IPushNotificationService
{
    /// <summary>
    /// Sends a push notification to a specific user's active device.
    /// </summary>
    Task<bool> SendPushNotificationAsync(System.Guid userId, string title, string body, string url = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch sends push notifications to multiple users' active devices.
    /// </summary>
    Task<int> SendBulkPushNotificationsAsync(IEnumerable<System.Guid> userIds, string title, string body, string url = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clean up expired or invalid push subscriptions (cooldown management).
    /// </summary>
    Task CleanupExpiredSubscriptionsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a user has an active push subscription device.
    /// </summary>
    Task<bool> HasActivePushSubscriptionAsync(System.Guid userId, CancellationToken cancellationToken = default);
}
