/*
 * Stores one audit entry for an email campaign. Create fills in the campaign id, action, actor and
 * the optional detail and IP. Id and PerformedAt get a fresh Guid and the current UTC time from
 * their initializers when the object is constructed.
 */
using System;

namespace NorraTia.Domain.Entities;

public class EmailAuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CampaignId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? ActionDetail { get; set; }
    public string PerformedBy { get; set; } = string.Empty;
    public DateTime PerformedAt { get; set; } = DateTime.UtcNow;
    public string? IpAddress { get; set; }

    // Navigation
    public virtual EmailCampaign Campaign { get; set; } = null!;

    public static EmailAuditLog Create(Guid campaignId, string action, string performedBy,
        string? actionDetail = null, string? ipAddress = null)
    {
        return new EmailAuditLog
        {
            CampaignId = campaignId,
            Action = action,
            ActionDetail = actionDetail,
            PerformedBy = performedBy,
            IpAddress = ipAddress
        };
    }
}
