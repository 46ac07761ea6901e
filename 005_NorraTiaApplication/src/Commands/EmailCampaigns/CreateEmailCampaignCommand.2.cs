namespace NorraTia.Application.Commands.EmailCampaigns;

using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Command to create a new email campaign.
/// </summary>
public class CreateEmailCampaignCommand : ICommand<CreateEmailCampaignResult>
{
    /// <summary>
    /// Gets the campaign name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the email subject line.
    /// </summary>
    public required string Subject { get; init; }

    /// <summary>
    /// Gets the email HTML body.
    /// </summary>
    public required string HtmlBody { get; init; }

    /// <summary>
    /// Gets the campaign type.
    /// </summary>
    public required EmailCampaignType CampaignType { get; init; }

    /// <summary>
    /// Gets the preheader text (preview text in email clients).
    /// </summary>
    public string? PreheaderText { get; init; }

    /// <summary>
    /// Gets the plain text body (for text-only email clients).
    /// </summary>
    public string? PlainTextBody { get; init; }

    /// <summary>
    /// Gets the segment definition JSON.
    /// </summary>
    public string? SegmentDefinition { get; init; }

    /// <summary>
    /// Gets the scheduled send time.
    /// </summary>
    public DateTime? ScheduledSendAt { get; init; }

    /// <summary>
    /// Gets a value indicating whether this is an A/B test (sends different versions to test segments).
    /// </summary>
    public bool IsAbTest { get; init; }

    /// <summary>
    /// Gets the template ID to use (if creating from a template).
    /// </summary>
    public Guid? TemplateId { get; init; }

    /// <summary>
    /// Gets the header image URL.
    /// </summary>
    public string? HeaderImageUrl { get; init; }

    /// <summary>
    /// Gets the AI-generated subject line.
    /// </summary>
    public string? AiGeneratedSubject { get; init; }

    /// <summary>
    /// Gets the original user prompt for AI generation.
    /// </summary>
    public string? AiPromptUsed { get; init; }

    /// <summary>
    /// Gets the AI-generated email body.
    /// </summary>
    public string? AiGeneratedBody { get; init; }

    /// <summary>
    /// Gets the AI tone selection.
    /// </summary>
    public EmailTone? AiToneSelected { get; init; }

    /// <summary>
    /// Gets the variants for A/B test (if IsAbTest is true).
    /// </summary>
    public List<CreateVariantRequest>? Variants { get; init; }
}

/// <summary>
/// Request to create a variant for A/B testing.
/// </summary>
public class CreateVariantRequest
{
    /// <summary>
    /// Gets the variant letter (A, B, C, etc.).
    /// </summary>
    public required string VariantLetter { get; init; }

    /// <summary>
    /// Gets the subject line for this variant.
    /// </summary>
    public required string Subject { get; init; }

    /// <summary>
    /// Gets the HTML body for this variant.
    /// </summary>
    public required string HtmlBody { get; init; }

    /// <summary>
    /// Gets the preheader text for this variant.
    /// </summary>
    public string? PreheaderText { get; init; }

    /// <summary>
    /// Gets a value indicating whether this is the control/default variant.
    /// </summary>
    public bool IsControl { get; init; }

    /// <summary>
    /// Gets the percentage of recipients to send this variant to (1-100, default 100 for single variant).
    /// </summary>
    public int SamplePercentage { get; init; } = 100;
}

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
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<CreateEmailCampaignCommandHandler> _logger;

    public CreateEmailCampaignCommandHandler(
        IApplicationDbContext dbContext,
        ILogger<CreateEmailCampaignCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Builds the campaign, any A/B variants and a "Created" audit entry, then saves them all in
    /// one SaveChangesAsync call, so nothing is written unless every step before it succeeds.
    /// </summary>
    public async Task<CreateEmailCampaignResult> HandleAsync(
        CreateEmailCampaignCommand request,
        CancellationToken cancellationToken = default)
    {
        // Every exception, including cancellation, becomes a failed result carrying ex.Message
        // rather than being rethrown, so callers must check Success.
        try
        {
            // The creator is always recorded as "System"; the command carries no user identity.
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

            // Scheduling runs only when a time is given; otherwise the campaign keeps whatever
            // state EmailCampaign.Create sets.
            if (request.ScheduledSendAt.HasValue)
            {
                campaign.Schedule(request.ScheduledSendAt.Value, "System");
            }

            // Variants and the audit entry reference campaign.Id before anything is saved, so the
            // id must already be set by EmailCampaign.Create.
            _dbContext.EmailCampaigns.Add(campaign);

            // Create variants if A/B test
            if (request.IsAbTest && request.Variants?.Any() == true)
            {
                // Variants are added only when IsAbTest is true and the list is non-empty;
                // variants sent with IsAbTest false are dropped without a warning. Letters,
                // control flags and percentages are copied as given, with no check for duplicates
                // or totals.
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
            // The audit entry is added with the campaign, so it is saved in the same call and
            // never exists without its campaign.
            _dbContext.EmailAuditLogs.Add(auditLog);

            // The cancellation token reaches only the save; work done before it is not
            // interrupted.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Email campaign {CampaignId} created: {Name}", campaign.Id, request.Name);

            return new CreateEmailCampaignResult(true, campaign.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create email campaign: {Name}", request.Name);
            return new CreateEmailCampaignResult(false, Error: ex.Message);
        }
    }
}
