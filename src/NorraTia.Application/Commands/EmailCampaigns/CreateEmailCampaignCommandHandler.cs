/*
 * Creates an email campaign and its related rows from a CreateEmailCampaignCommand. It builds the
 * campaign with "System" as the actor, copies the optional fields onto it and schedules it when a
 * send time is given. It then adds A/B variants and an audit entry, and persists everything with
 * one SaveChangesAsync call. Any exception is logged and returned as a failed result instead of
 * being thrown.
 */
namespace NorraTia.Application.Commands.EmailCampaigns;

using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

// CreateEmailCampaignCommand and CreateVariantRequest stand in CreateEmailCampaignCommand.cs (the
// bool AI flags, string tone and char variant letter the EmailCampaign entities take).

/// <summary>
/// Result of creating an email campaign.
/// </summary>
public record CreateEmailCampaignResult(
    bool Success,
    Guid? CampaignId = null,
    string? Error = null);

/// <summary>
/// Handler for creating email campaigns.
/// </summary>
public class CreateEmailCampaignCommandHandler : ICommandHandler<CreateEmailCampaignCommand, CreateEmailCampaignResult>
{
    /// <summary>
    /// Every entity added through this context in HandleAsync is written by the single save at the
    /// end, so the campaign, variants and audit entry are saved together or not at all.
    /// </summary>
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<CreateEmailCampaignCommandHandler> _logger;

    public CreateEmailCampaignCommandHandler(
        IApplicationDbContext dbContext,
        ILogger<CreateEmailCampaignCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<CreateEmailCampaignResult> HandleAsync(
        CreateEmailCampaignCommand request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var campaign = EmailCampaign.Create(
                request.Name,
                request.Subject,
                request.HtmlBody,
                request.CampaignType,
                "System");

            campaign.PreheaderText = request.PreheaderText;
            campaign.PlainTextBody = request.PlainTextBody;
            campaign.SegmentDefinition = request.SegmentDefinition;
            campaign.IsAbTest = request.IsAbTest;
            campaign.TemplateId = request.TemplateId;
            campaign.HeaderImageUrl = request.HeaderImageUrl;
            campaign.AiGeneratedSubject = request.AiGeneratedSubject;
            campaign.AiGeneratedBody = request.AiGeneratedBody;
            campaign.AiPromptUsed = request.AiPromptUsed;
            campaign.AiToneSelected = request.AiToneSelected;

            // Schedule is called only when a send time is supplied; without one, the campaign
            // keeps whatever state Create gave it.
            if (request.ScheduledSendAt.HasValue)
            {
                campaign.Schedule(request.ScheduledSendAt.Value, "System");
            }

            // The variants and the audit entry below use campaign.Id before any save, so they rely
            // on the Id already being set on the entity.
            _dbContext.EmailCampaigns.Add(campaign);

            // Create variants if A/B test
            if (request.IsAbTest && request.Variants?.Any() == true)
            {
                // Variants are added only when IsAbTest is true and the list has at least one
                // entry; a variant list sent with IsAbTest false is ignored.
                foreach (var variantRequest in request.Variants)
                {
                    var variant = EmailCampaignVariant.Create(
                        campaign.Id,
                        variantRequest.VariantLetter,
                        variantRequest.Subject,
                        variantRequest.HtmlBody,
                        variantRequest.IsControl);

                    variant.PreheaderText = variantRequest.PreheaderText;
                    variant.SamplePercentage = variantRequest.SamplePercentage;

                    _dbContext.EmailCampaignVariants.Add(variant);
                }
            }

            // Log the creation
            var auditLog = EmailAuditLog.Create(
                campaign.Id,
                "Created",
                "System",
                $"Campaign '{request.Name}' created",
                null);
            _dbContext.EmailAuditLogs.Add(auditLog);

            // If this save throws, nothing is persisted and the catch below turns the exception
            // into a failed result.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Email campaign {CampaignId} created: {Name}", campaign.Id, request.Name);

            return new CreateEmailCampaignResult(true, campaign.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create email campaign: {Name}", request.Name);
            // Cancellation is also caught here, so callers get a result with the exception message
            // rather than an OperationCanceledException.
            return new CreateEmailCampaignResult(false, Error: ex.Message);
        }
    }
}
