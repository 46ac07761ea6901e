/*
 * Sends or schedules an email campaign by id. It loads the campaign with its variants and refuses
 * any status other than Draft or Scheduled. Without an immediate send, it marks the campaign
 * Scheduled. With one, it records a start log, hands delivery to IEmailCampaignService, then
 * stores the returned recipient count, marks the campaign sent and records completion. The start
 * and finish stages save separately, so the sending state and start log are written before
 * delivery begins. Any exception is logged and returned as a failed result with its message
 * instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.EmailCampaigns;

/// <summary>
/// Handler for sending an email campaign
/// </summary>
public class SendEmailCampaignCommandHandler : ICommandHandler<SendEmailCampaignCommand, SendEmailCampaignResult>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly IEmailCampaignService _campaignService;
    private readonly ILogger<SendEmailCampaignCommandHandler> _logger;

    public SendEmailCampaignCommandHandler(
        IApplicationDbContext dbContext,
        IEmailCampaignService campaignService,
        ILogger<SendEmailCampaignCommandHandler> logger)
    {
        _dbContext = dbContext;
        _campaignService = campaignService;
        _logger = logger;
    }

    public async Task<SendEmailCampaignResult> HandleAsync(
        SendEmailCampaignCommand request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var campaign = await _dbContext.EmailCampaigns
                .Include(c => c.Variants)
                .FirstOrDefaultAsync(c => c.Id == request.CampaignId, cancellationToken);

            if (campaign == null)
            {
                return new SendEmailCampaignResult(false, 0, "Campaign not found");
            }

            if (campaign.Status != EmailCampaignStatus.Draft &&
                campaign.Status != EmailCampaignStatus.Scheduled)
            {
                return new SendEmailCampaignResult(false, 0,
                    $"Campaign cannot be sent in {campaign.Status} status");
            }

            // Without SendImmediately the campaign is only marked scheduled for later processing.
            if (!request.SendImmediately)
            {
                // ??= keeps an existing send time; only an unset one defaults to the current UTC
                // time.
                campaign.ScheduledSendAt ??= DateTime.UtcNow;
                campaign.Status = EmailCampaignStatus.Scheduled;
                await _dbContext.SaveChangesAsync(cancellationToken);
                return new SendEmailCampaignResult(true);
            }

            campaign.StartSending("System");
            var startLog = EmailAuditLog.Create(campaign.Id, "SendStarted", "System", "Campaign send initiated");
            _dbContext.EmailAuditLogs.Add(startLog);
            // This save commits the sending state and start log before delivery, so they stay
            // stored even if the service call throws.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // The service's return value is taken as the recipient count.
            var recipientCount = await _campaignService.SendCampaignAsync(campaign.Id, cancellationToken);

            campaign.TotalRecipients = recipientCount;
            campaign.MarkAsSent("System");

            var completeLog = EmailAuditLog.Create(campaign.Id, "SendCompleted", "System", $"Campaign sent to {recipientCount} recipients");
            _dbContext.EmailAuditLogs.Add(completeLog);
            // The second save writes the count, the sent state and the completion log together.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Email campaign {CampaignId} sent to {RecipientCount} recipients",
                campaign.Id, recipientCount);

            return new SendEmailCampaignResult(true, recipientCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email campaign: {CampaignId}", request.CampaignId);
            // Cancellation also lands here, since it is an Exception, and ends as a failed result.
            return new SendEmailCampaignResult(false, 0, ex.Message);
        }
    }
}
