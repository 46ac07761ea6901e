/*
 * Carries the input for creating an email campaign: a required name, subject and HTML body, plus
 * an optional plain-text body, segment, schedule and A/B flag, template and AI-provenance fields,
 * and an optional list of variant requests. Each variant has its own subject, body and sample
 * percentage. The types hold data only and run no checks, so nothing here ties IsAbTest to
 * Variants being set.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.EmailCampaigns;

/// <summary>
/// Command to create a new email campaign.
/// </summary>
public class CreateEmailCampaignCommand : ICommand<CreateEmailCampaignResult>
{
    public required string Name { get; init; }
    public required string Subject { get; init; }
    public string? PreheaderText { get; init; }
    public required string HtmlBody { get; init; }
    public string? PlainTextBody { get; init; }
    public EmailCampaignType CampaignType { get; init; }
    public string? SegmentDefinition { get; init; }
    public DateTime? ScheduledSendAt { get; init; }
    public bool IsAbTest { get; init; }

    // Template origin
    public Guid? TemplateId { get; init; }
    public string? HeaderImageUrl { get; init; }

    // AI provenance
    public bool AiGeneratedSubject { get; init; }
    public bool AiGeneratedBody { get; init; }
    public string? AiPromptUsed { get; init; }
    public string? AiToneSelected { get; init; }

    // Optional A/B variants
    public List<CreateVariantRequest>? Variants { get; init; }
}

public record CreateVariantRequest
{
    /// <summary>
    /// When an initializer leaves this unset, it is the default char value.
    /// </summary>
    public char VariantLetter { get; init; }
    public required string Subject { get; init; }
    public string? PreheaderText { get; init; }
    public required string HtmlBody { get; init; }
    public bool IsControl { get; init; }
    /// <summary>
    /// This is 25 when an initializer omits it, and it is not range-checked here.
    /// </summary>
    public int SamplePercentage { get; init; } = 25;
}
