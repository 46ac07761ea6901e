/*
 * Records a suppression of an email address, with its reason and the campaign that caused it. Each
 * factory sets the reason, a fixed detail text and an event label. A suppression stays active
 * until Remove stamps RemovedAt, and nothing here clears that stamp again.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

public class EmailSuppression
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = string.Empty;
    public Guid? UserId { get; set; }
    public EmailSuppressionReason Reason { get; set; }
    public string? ReasonDetail { get; set; }
    public Guid? SourceCampaignId { get; set; }
    public string? SendGridEvent { get; set; }
    /// <summary>
    /// SuppressedAt and CreatedAt both default to construction time, and the factories do not set
    /// them.
    /// </summary>
    public DateTime SuppressedAt { get; set; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? RemovedAt { get; set; }
    public string? RemovedBy { get; set; }

    // Navigation
    public virtual EmailCampaign? SourceCampaign { get; set; }

    public bool IsActive => RemovedAt == null;

    /// <summary>
    /// bounceType must not be null, because ToLowerInvariant is called on it. The match is
    /// case-insensitive, so "HARD" gives HardBounce, while "soft" or any other text gives
    /// SoftBounceThresholdExceeded.
    /// </summary>
    public static EmailSuppression CreateFromBounce(string email, Guid? userId, string bounceType, Guid? campaignId)
    {
        return new EmailSuppression
        {
            Email = email,
            UserId = userId,
            Reason = bounceType.ToLowerInvariant() == "hard" ? EmailSuppressionReason.HardBounce : EmailSuppressionReason.SoftBounceThresholdExceeded,
            ReasonDetail = $"Bounce type: {bounceType}",
            SourceCampaignId = campaignId,
            SendGridEvent = "bounce"
        };
    }

    public static EmailSuppression CreateFromUnsubscribe(string email, Guid? userId, Guid? campaignId)
    {
        return new EmailSuppression
        {
            Email = email,
            UserId = userId,
            Reason = EmailSuppressionReason.Unsubscribed,
            ReasonDetail = "User unsubscribed from email",
            SourceCampaignId = campaignId,
            SendGridEvent = "unsubscribe"
        };
    }

    public static EmailSuppression CreateFromSpamReport(string email, Guid? userId, Guid? campaignId)
    {
        return new EmailSuppression
        {
            Email = email,
            UserId = userId,
            Reason = EmailSuppressionReason.SpamComplaint,
            ReasonDetail = "User reported email as spam",
            SourceCampaignId = campaignId,
            SendGridEvent = "spamreport"
        };
    }

    /// <summary>
    /// Calling Remove again overwrites both the removal time and the actor.
    /// </summary>
    public void Remove(string removedBy)
    {
        RemovedAt = DateTime.UtcNow;
        RemovedBy = removedBy;
    }
}
