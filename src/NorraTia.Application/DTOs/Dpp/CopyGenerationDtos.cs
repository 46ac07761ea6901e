using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A product to write ad copy (headlines, descriptions, calls to action) for.
/// </summary>
public class CopyGenerationRequest
{
    public string ProductName { get; set; } = string.Empty;
    public string? ProductDescription { get; set; }
    public string? TargetAudience { get; set; }
    public DppCampaignObjective? Objective { get; set; }
    public string? Tone { get; set; }
    public DppPlatform? Platform { get; set; }
    public int VariationCount { get; set; }
    public List<string>? Keywords { get; set; }
    public int? MaxCharacters { get; set; }
}

/// <summary>
/// A topic to write social posts about for one platform.
/// </summary>
public class SocialCopyRequest
{
    public DppPlatform Platform { get; set; }
    public string Topic { get; set; } = string.Empty;
    public string? Content { get; set; }
    public string? Tone { get; set; }
    public bool IncludeEmojis { get; set; }
    public bool IncludeHashtags { get; set; }
    public int? MaxHashtags { get; set; }
    public string? CallToAction { get; set; }
    public int VariationCount { get; set; }
}

/// <summary>
/// An email to write subject lines or bodies for.
/// </summary>
public class EmailCopyRequest
{
    public string Purpose { get; set; } = string.Empty;
    public string? ProductName { get; set; }
    public string? ProductDescription { get; set; }
    public string? RecipientType { get; set; }
    public string? Tone { get; set; }
    public string? CallToAction { get; set; }
    public int VariationCount { get; set; }
}

/// <summary>
/// An email sequence to write; DaysBetweenEmails overrides the default spacing.
/// </summary>
public class EmailSequenceRequest
{
    public int NumberOfEmails { get; set; }
    public List<int>? DaysBetweenEmails { get; set; }
    public string SequenceType { get; set; } = string.Empty;
    public string? ProductName { get; set; }
    public string? ProductDescription { get; set; }
    public string? Tone { get; set; }
    public string? FinalGoal { get; set; }
}

/// <summary>
/// Headline, description and call-to-action lines of a full ad.
/// </summary>
public class GeneratedAdCopy
{
    public List<string> Headlines { get; set; } = new();
    public List<string> Descriptions { get; set; } = new();
    public List<string> CallToActions { get; set; } = new();
    public string Provider { get; set; } = string.Empty;
    public int TokensUsed { get; set; }
}

/// <summary>
/// The emails of a generated sequence.
/// </summary>
public class GeneratedEmailSequence
{
    public List<GeneratedEmail> Emails { get; set; } = new();
    public string Provider { get; set; } = string.Empty;
    public int TokensUsed { get; set; }
}

/// <summary>
/// One email of a sequence, sent SendDayOffset days after the start.
/// </summary>
public class GeneratedEmail
{
    public int SequenceNumber { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? PreheaderText { get; set; }
    public string Body { get; set; } = string.Empty;
    public int SendDayOffset { get; set; }
}

/// <summary>
/// Readability, sentiment and engagement estimate of a piece of copy.
/// </summary>
public class CopyAnalysisResult
{
    public int CharacterCount { get; set; }
    public int WordCount { get; set; }
    public int ReadabilityScore { get; set; }
    public string ReadabilityLevel { get; set; } = string.Empty;
    public int SentimentScore { get; set; }
    public string SentimentLabel { get; set; } = string.Empty;
    public int EstimatedEngagementScore { get; set; }
    public bool HasCallToAction { get; set; }
    public string? PlatformOptimizationTips { get; set; }
    public List<string> Suggestions { get; set; } = new();
    public List<string> KeyPhrases { get; set; } = new();
}
