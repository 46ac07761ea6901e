/*
 * Describes one push subscription of a user: its endpoint, optional device and browser details,
 * expiry and last-use times, and an active flag.
 */
namespace NorraTia.Application.DTOs.Notifications;

/// <summary>
/// Push notification subscription DTO
/// </summary>
public class PushSubscriptionDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Endpoint { get; set; } = string.Empty;
    public string? DeviceType { get; set; }
    public string? BrowserName { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
