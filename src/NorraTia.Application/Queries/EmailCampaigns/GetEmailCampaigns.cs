/*
 * Declares the immutable records returned when listing email campaigns: one summary row per
 * campaign, plus a wrapper with paging figures.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.EmailCampaigns;

public record EmailCampaignSummary(
    Guid Id, string Name, string Subject,
    EmailCampaignType CampaignType, EmailCampaignStatus Status, bool IsAbTest,
    int TotalRecipients, int TotalSent, int TotalOpened, int TotalClicked,
    decimal OpenRate, decimal ClickRate,
    DateTime? ScheduledSendAt, DateTime? ActualSendAt,
    DateTime CreatedAt, string CreatedBy);

/// <summary>
/// Carries a list of summaries alongside the page number, page size and a total count that is held
/// separately from the list's own length.
/// </summary>
public record GetEmailCampaignsResult(
    List<EmailCampaignSummary> Campaigns, int TotalCount, int Page, int PageSize);
