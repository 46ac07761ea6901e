/*
 * Holds an email campaign with its content, audience, scheduling, A/B test settings and cached
 * delivery counters, and moves it through a status flow that its methods guard. Create builds a
 * Draft and rejects a blank name, subject or HTML body. Schedule moves Draft to Scheduled,
 * StartSending accepts Draft or Scheduled and moves to Sending, and MarkAsSent accepts only
 * Sending and moves to Sent. Cancel works from any status except Sent. Each transition stamps
 * UpdatedAt and UpdatedBy, and the rate properties are computed on each read from the Total
 * counters.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class EmailCampaign : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string HtmlBody { get; set; } = string.Empty;
    public string? PreheaderText { get; set; }
    public string? PlainTextBody { get; set; }

    public EmailCampaignType CampaignType { get; set; }
    public EmailCampaignStatus Status { get; set; } = EmailCampaignStatus.Draft;

    // Audience/Segment (JSON)
    public string? SegmentDefinition { get; set; }

    // Scheduling
    public DateTime? ScheduledSendAt { get; set; }
    public DateTime? ActualSendAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    // A/B Testing
    public bool IsAbTest { get; set; }
    /// <summary>
    /// Defaults to 10 on every new instance, including campaigns whose IsAbTest is false.
    /// </summary>
    public int? AbTestSamplePercentage { get; set; } = 10;
    public DateTime? AbTestWinnerSelectedAt { get; set; }
    public Guid? AbTestWinnerVariantId { get; set; }
    public string? AbTestWinningMetric { get; set; }

    // Header image
    public string? HeaderImageUrl { get; set; }
    public Guid? HeaderImageAssetId { get; set; }

    // AI-assisted copy
    public bool AiGeneratedSubject { get; set; }
    public bool AiGeneratedBody { get; set; }
    public string? AiPromptUsed { get; set; }
    public string? AiToneSelected { get; set; }
    public int? CopyQualityScore { get; set; }

    // Template reference (optional - for uploaded templates)
    public Guid? TemplateId { get; set; }

    // Stats (cached)
    public int TotalRecipients { get; set; }
    public int TotalSent { get; set; }
    public int TotalDelivered { get; set; }
    public int TotalOpened { get; set; }
    public int TotalClicked { get; set; }
    public int TotalBounced { get; set; }
    public int TotalUnsubscribed { get; set; }
    public int TotalSpamReports { get; set; }

    // Processing
    public string? SendGridBatchId { get; set; }

    // Navigation Properties
    public virtual EmailTemplate? Template { get; set; }
    public virtual EmailCampaignVariant? WinnerVariant { get; set; }
    public virtual ICollection<EmailCampaignVariant> Variants { get; set; } = new List<EmailCampaignVariant>();
    public virtual ICollection<EmailRecipient> Recipients { get; set; } = new List<EmailRecipient>();
    public virtual ICollection<EmailAuditLog> AuditLogs { get; set; } = new List<EmailAuditLog>();

    // Computed properties
    public decimal OpenRate => TotalDelivered > 0 ? (decimal)TotalOpened / TotalDelivered * 100 : 0;
    public decimal ClickRate => TotalDelivered > 0 ? (decimal)TotalClicked / TotalDelivered * 100 : 0;
    /// <summary>
    /// Unlike the other rates, bounces are measured against TotalSent rather than TotalDelivered,
    /// so 6 bounced out of 200 sent gives 3.
    /// </summary>
    public decimal BounceRate => TotalSent > 0 ? (decimal)TotalBounced / TotalSent * 100 : 0;
    public decimal UnsubscribeRate => TotalDelivered > 0 ? (decimal)TotalUnsubscribed / TotalDelivered * 100 : 0;

    public static EmailCampaign Create(string name, string subject, string htmlBody,
        EmailCampaignType campaignType, string? createdBy = null)
    {
        var campaign = new EmailCampaign
        {
            Name = name,
            Subject = subject,
            HtmlBody = htmlBody,
            CampaignType = campaignType,
            Status = EmailCampaignStatus.Draft,
            CreatedBy = createdBy,
            UpdatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        // Validation runs after the object is built, so a blank name, subject or body throws
        // ArgumentException and no campaign is returned.
        campaign.Validate();
        return campaign;
    }

    public void Schedule(DateTime sendAt, string? updatedBy = null)
    {
        if (Status != EmailCampaignStatus.Draft)
            throw new InvalidOperationException("Only draft campaigns can be scheduled");

        // The comparison is against UtcNow, and DateTime comparison ignores Kind, so sendAt is
        // expected in UTC. A time equal to now is rejected too.
        if (sendAt <= DateTime.UtcNow)
            throw new ArgumentException("Scheduled time must be in the future", nameof(sendAt));

        ScheduledSendAt = sendAt;
        Status = EmailCampaignStatus.Scheduled;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    public void StartSending(string? updatedBy = null)
    {
        // A Draft can skip scheduling and go straight to Sending. ActualSendAt records when this
        // call ran, independent of ScheduledSendAt.
        if (Status != EmailCampaignStatus.Draft && Status != EmailCampaignStatus.Scheduled)
            throw new InvalidOperationException("Campaign must be in Draft or Scheduled status to start sending");

        ActualSendAt = DateTime.UtcNow;
        Status = EmailCampaignStatus.Sending;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    public void MarkAsSent(string? updatedBy = null)
    {
        if (Status != EmailCampaignStatus.Sending)
            throw new InvalidOperationException("Campaign must be in Sending status to mark as sent");

        CompletedAt = DateTime.UtcNow;
        Status = EmailCampaignStatus.Sent;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    public void Cancel(string? updatedBy = null)
    {
        // Every other status can be cancelled, including Sending and an already Cancelled
        // campaign. Repeating the call only restamps UpdatedAt and UpdatedBy.
        if (Status == EmailCampaignStatus.Sent)
            throw new InvalidOperationException("Sent campaigns cannot be cancelled");

        Status = EmailCampaignStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    public void SelectAbTestWinner(Guid variantId, string? updatedBy = null)
    {
        // Only IsAbTest is checked. The method records the variant id and selection time, and
        // leaves Status and every variant's IsWinner flag unchanged.
        if (!IsAbTest)
            throw new InvalidOperationException("Campaign is not an A/B test");

        AbTestWinnerVariantId = variantId;
        AbTestWinnerSelectedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    private void Validate()
    {
        // Checks run in order and stop at the first failure, whose parameter name identifies the
        // blank property.
        if (string.IsNullOrWhiteSpace(Name))
            throw new ArgumentException("Campaign name is required", nameof(Name));

        if (string.IsNullOrWhiteSpace(Subject))
            throw new ArgumentException("Subject is required", nameof(Subject));

        if (string.IsNullOrWhiteSpace(HtmlBody))
            throw new ArgumentException("HTML body is required", nameof(HtmlBody));
    }
}
