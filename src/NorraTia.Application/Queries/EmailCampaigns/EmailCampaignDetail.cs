using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.EmailCampaigns;

/// <summary>
/// Full detail view of an email campaign including variants, analytics, and A/B test data.
/// </summary>
public record EmailCampaignDetail(
    Guid Id,
    string Name,
    string Subject,
    string? PreheaderText,
    string HtmlBody,
    string? PlainTextBody,
    EmailCampaignType CampaignType,
    EmailCampaignStatus Status,
    string? SegmentDefinition,
    // Scheduling
    DateTime? ScheduledSendAt,
    DateTime? ActualSendAt,
    DateTime? CompletedAt,
    // A/B Test
    bool IsAbTest,
    Guid? AbTestWinnerVariantId,
    int? AbTestSamplePercentage,
    string? AbTestWinningMetric,
    // Template
    string? HeaderImageUrl,
    // AI Generation
    bool AiGeneratedSubject,
    bool AiGeneratedBody,
    string? AiPromptUsed,
    string? AiToneSelected,
    int? CopyQualityScore,
    // Template reference
    Guid? TemplateId,
    // Analytics
    int TotalRecipients,
    int TotalSent,
    int TotalDelivered,
    int TotalOpened,
    int TotalClicked,
    int TotalBounced,
    int TotalUnsubscribed,
    int TotalSpamReports,
    decimal OpenRate,
    decimal ClickRate,
    decimal BounceRate,
    decimal UnsubscribeRate,
    // Audit
    DateTime CreatedAt,
    string CreatedBy,
    // A/B Variants
    List<EmailCampaignVariantDetail> Variants,
    // Audit Log
    List<EmailAuditLogEntry> AuditLog);
