/*
 * Reads one email campaign by id for a detail view and flattens it into an EmailCampaignDetail
 * record. The handler runs a single no-tracking query that loads the campaign with its variants
 * and a capped slice of its audit log. It then projects each child row into the two records
 * declared here. Soft-deleted campaigns are treated as missing, so callers get null for them just
 * as for unknown ids.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.EmailCampaigns;

/// <summary>
/// Per-variant view of an A/B test entry; the nullable rates are copied from the entity unchanged,
/// so no rate is computed here.
/// </summary>
public record EmailCampaignVariantDetail(
    Guid Id,
    char VariantLetter,
    string VariantName,
    string Subject,
    string PreheaderText,
    string? HtmlBody,
    bool IsControl,
    bool IsWinner,
    int SamplePercentage,
    int TotalSent,
    int TotalOpened,
    int TotalClicked,
    decimal? OpenRate,
    decimal? ClickRate);

/// <summary>
/// Audit row reduced to who did what and when, without its own id.
/// </summary>
public record EmailAuditLogEntry(
    string Action,
    string ActionDetail,
    string PerformedBy,
    DateTime PerformedAt);

public class GetEmailCampaignByIdQueryHandler : IQueryHandler<GetEmailCampaignByIdQuery, EmailCampaignDetail?>
{
    private readonly IApplicationDbContext _dbContext;

    public GetEmailCampaignByIdQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<EmailCampaignDetail?> HandleAsync(
        GetEmailCampaignByIdQuery request,
        CancellationToken cancellationToken = default)
    {
        // AsNoTracking fits because the result is only read and mapped. The filtered Include keeps
        // at most the 50 newest audit entries by PerformedAt, so a campaign with 80 entries yields
        // 50 here. The DeletedAt check excludes soft-deleted rows.
        var campaign = await _dbContext.EmailCampaigns
            .AsNoTracking()
            .Include(c => c.Variants)
            .Include(c => c.AuditLogs.OrderByDescending(a => a.PerformedAt).Take(50))
            .FirstOrDefaultAsync(c => c.Id == request.CampaignId && c.DeletedAt == null, cancellationToken);

        if (campaign is null) return null;

        // Variants are sorted by letter in memory after mapping, so A, B and C come out in order
        // however the database returned them.
        return new EmailCampaignDetail(
            campaign.Id,
            campaign.Name,
            campaign.Subject,
            campaign.PreheaderText,
            campaign.HtmlBody,
            campaign.PlainTextBody,
            campaign.CampaignType,
            campaign.Status,
            campaign.SegmentDefinition,
            campaign.ScheduledSendAt,
            campaign.ActualSendAt,
            campaign.CompletedAt,
            campaign.IsAbTest,
            campaign.AbTestWinnerVariantId,
            campaign.AbTestSamplePercentage,
            campaign.AbTestWinningMetric,
            campaign.HeaderImageUrl,
            campaign.AiGeneratedSubject,
            campaign.AiGeneratedBody,
            campaign.AiPromptUsed,
            campaign.AiToneSelected,
            campaign.CopyQualityScore,
            campaign.TemplateId,
            campaign.TotalRecipients,
            campaign.TotalSent,
            campaign.TotalDelivered,
            campaign.TotalOpened,
            campaign.TotalClicked,
            campaign.TotalBounced,
            campaign.TotalUnsubscribed,
            campaign.TotalSpamReports,
            campaign.OpenRate,
            campaign.ClickRate,
            campaign.BounceRate,
            campaign.UnsubscribeRate,
            campaign.CreatedAt,
            campaign.CreatedBy,
            campaign.Variants.Select(v => new EmailCampaignVariantDetail(
                v.Id,
                v.VariantLetter,
                v.VariantName,
                v.Subject,
                v.PreheaderText,
                v.HtmlBody,
                v.IsControl,
                v.IsWinner,
                v.SamplePercentage,
                v.TotalSent,
                v.TotalOpened,
                v.TotalClicked,
                v.OpenRate,
                v.ClickRate)).OrderBy(v => v.VariantLetter).ToList(),
            campaign.AuditLogs.Select(a => new EmailAuditLogEntry(
                a.Action, a.ActionDetail, a.PerformedBy, a.PerformedAt)).ToList());
    }
}
