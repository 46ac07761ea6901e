/*
 * Tracks one recipient of a campaign, optionally tied to a variant, and folds engagement events
 * into counters, timestamps and a single Status. Open and click events count every occurrence but
 * set their timestamp and status only on the first one. Bounce, unsubscribe and spam events
 * overwrite Status and their timestamp on each call, and every event updates LastEventAt.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

public class EmailRecipient
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CampaignId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid UserId { get; set; }

    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }

    // Personalization data stored as JSON
    public string? PersonalizationData { get; set; }

    public EmailRecipientStatus Status { get; set; } = EmailRecipientStatus.Pending;
    public DateTime? SentAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? OpenedAt { get; set; }
    public DateTime? ClickedAt { get; set; }
    public DateTime? BouncedAt { get; set; }
    public string? BounceType { get; set; }
    public string? BounceReason { get; set; }
    public DateTime? UnsubscribedAt { get; set; }
    public DateTime? SpamReportedAt { get; set; }
    public int OpenCount { get; set; }
    public int ClickCount { get; set; }
    public string? SendGridMessageId { get; set; }
    public DateTime? LastEventAt { get; set; }
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }
    public string? DeviceType { get; set; }
    public string? EmailClient { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Navigation properties
    public virtual EmailCampaign Campaign { get; set; } = null!;
    public virtual EmailCampaignVariant? Variant { get; set; }
    public virtual ICollection<EmailClick> Clicks { get; set; } = new List<EmailClick>();

    public void RecordOpen(string? userAgent = null, string? ipAddress = null)
    {
        OpenCount++;
        LastEventAt = DateTime.UtcNow;
        // Only the first open sets OpenedAt and Status. Three calls, for example, leave OpenCount
        // at 3 with OpenedAt taken from the first call, and Status becomes Opened at that first
        // open whatever it was before.
        if (OpenedAt == null)
        {
            OpenedAt = DateTime.UtcNow;
            Status = EmailRecipientStatus.Opened;
        }
        // Null or empty values keep the previous user agent and IP, so the last non-empty values
        // survive.
        if (!string.IsNullOrEmpty(userAgent)) UserAgent = userAgent;
        if (!string.IsNullOrEmpty(ipAddress)) IpAddress = ipAddress;
    }

    public void RecordClick(string? userAgent = null, string? ipAddress = null)
    {
        ClickCount++;
        LastEventAt = DateTime.UtcNow;
        // ClickCount rises on every call, but ClickedAt and the Clicked status are set only once.
        if (ClickedAt == null)
        {
            ClickedAt = DateTime.UtcNow;
            Status = EmailRecipientStatus.Clicked;
        }
        if (!string.IsNullOrEmpty(userAgent)) UserAgent = userAgent;
        if (!string.IsNullOrEmpty(ipAddress)) IpAddress = ipAddress;
    }

    public void RecordBounce(string bounceType, string? reason = null)
    {
        BouncedAt = DateTime.UtcNow;
        BounceType = bounceType;
        // The reason is assigned even when null, replacing any reason from an earlier bounce.
        BounceReason = reason;
        Status = EmailRecipientStatus.Bounced;
        LastEventAt = DateTime.UtcNow;
    }

    public void RecordUnsubscribe()
    {
        UnsubscribedAt = DateTime.UtcNow;
        // Status is overwritten unconditionally. A later open or click changes it again only if
        // that is the first event of its kind.
        Status = EmailRecipientStatus.Unsubscribed;
        LastEventAt = DateTime.UtcNow;
    }

    public void RecordSpamReport()
    {
        SpamReportedAt = DateTime.UtcNow;
        Status = EmailRecipientStatus.SpamReported;
        LastEventAt = DateTime.UtcNow;
    }
}
