using NorraTia.Application.DTOs.Notifications;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PushNotifications;

/// <summary>
/// Query to get push subscriptions for a user
/// </summary>
public class GetUserPushSubscriptionsQuery : IQuery<GetUserPushSubscriptionsResult>
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Defaults to active subscriptions only. Set it to false to include inactive ones.
    /// </summary>
    public bool OnlyActive { get; set; } = true;
}

/// <summary>
/// Result of getting push subscriptions
/// </summary>
public class GetUserPushSubscriptionsResult
{
    /// <summary>
    /// Check Success before using Subscriptions. On failure ErrorMessage carries the reason, and
    /// Subscriptions starts as an empty list.
    /// </summary>
    public bool Success { get; set; }
    public List<PushSubscriptionDto> Subscriptions { get; set; } = new();
    public string? ErrorMessage { get; set; }
}
