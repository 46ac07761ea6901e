/*
 * Records a single link click by a campaign recipient, with the target URL and the client and
 * location details captured at that moment. Id and ClickedAt default to a new Guid and the current
 * UTC time at construction.
 */
using System;

namespace NorraTia.Domain.Entities;

public class EmailClick
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RecipientId { get; set; }
    public Guid CampaignId { get; set; }
    public string OriginalUrl { get; set; } = string.Empty;
    public string? LinkText { get; set; }
    public DateTime ClickedAt { get; set; } = DateTime.UtcNow;
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }
    public string? DeviceType { get; set; }
    public string? Browser { get; set; }
    public string? OperatingSystem { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }

    // Navigation Properties
    public virtual EmailRecipient Recipient { get; set; } = null!;
    public virtual EmailCampaign Campaign { get; set; } = null!;
}
