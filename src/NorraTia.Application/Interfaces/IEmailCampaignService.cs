using NorraTia.Application.DTOs.Admin;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for sending email campaigns including transactional, marketing, and announcement emails.
/// Handles audience segmentation, delivery, and tracking.
/// </summary>
public interface IEmailCampaignService
{
    /// <summary>
    /// Send an email campaign to its target audience
    /// </summary>
    Task<int> SendCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Build recipient list based on campaign segmentation
    /// </summary>
    Task<List<EmailRecipientInfo>> BuildRecipientListAsync(string? segmentDefinition, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of recipients for a segment
    /// </summary>
    Task<int> GetRecipientCountAsync(string? segmentDefinition, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if an email is suppressed (bounced/complained)
    /// </summary>
    Task<bool> IsEmailSuppressedAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add email to suppression list
    /// </summary>
    Task AddToSuppressionListAsync(string email, Guid? userId, EmailSuppressionReason reason, Guid? campaignId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove email from suppression list
    /// </summary>
    Task RemoveFromSuppressionListAsync(string email, string removedBy, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process SendGrid webhook event
    /// </summary>
    Task ProcessWebhookEventAsync(SendGridWebhookEvent webhookEvent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Record email open
    /// </summary>
    Task RecordOpenAsync(Guid recipientId, string? userAgent = null, string? ipAddress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Record link click
    /// </summary>
    Task RecordClickAsync(Guid recipientId, string url, string? userAgent = null, string? ipAddress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get campaign analytics summary
    /// </summary>
    Task<CampaignAnalytics> GetCampaignAnalyticsAsync(Guid campaignId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Select A/B test winner
    /// </summary>
    Task SelectAbTestWinnerAsync(Guid campaignId, AbTestWinningMetric metric, CancellationToken cancellationToken = default);

    /// <summary>
    /// Personalize email content with recipient name
    /// </summary>
    string PersonalizeContent(string template, EmailRecipientInfo recipient);
}
