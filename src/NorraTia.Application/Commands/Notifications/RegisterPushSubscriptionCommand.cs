using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Notifications;

/// <summary>
/// Command to register a push notification subscription
/// </summary>
public class RegisterPushSubscriptionCommand : ICommand<Result<Guid>>
{
    /// <summary>
    /// User ID for the push subscription
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Push service endpoint URL
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// P256DH encryption key
    /// </summary>
    public string P256dh { get; set; } = string.Empty;

    /// <summary>
    /// Auth encryption secret
    /// </summary>
    public string Auth { get; set; } = string.Empty;

    /// <summary>
    /// User agent string for device/browser detection
    /// </summary>
    public string? UserAgent { get; set; }

    /// <summary>
    /// Optional device name or friendly name
    /// </summary>
    public string? DeviceName { get; set; }
}
