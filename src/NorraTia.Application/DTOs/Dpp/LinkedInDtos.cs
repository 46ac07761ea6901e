using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// The connected LinkedIn member's profile.
/// </summary>
public class LinkedInProfileResponse
{
    public string Id { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? ProfilePictureUrl { get; set; }
}

/// <summary>
/// A LinkedIn organisation page the member administers.
/// </summary>
public class LinkedInOrganizationResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? VanityName { get; set; }
}

/// <summary>
/// A post to publish; an article link wins over media images. AuthorId defaults to the member.
/// </summary>
public class LinkedInPostRequest
{
    public string? AuthorId { get; set; }
    public string Commentary { get; set; } = string.Empty;
    public string Visibility { get; set; } = string.Empty;
    public string? ArticleUrl { get; set; }
    public string? ArticleTitle { get; set; }
    public string? ArticleDescription { get; set; }
    public List<string>? MediaIds { get; set; }
}

/// <summary>
/// A LinkedIn post.
/// </summary>
public class LinkedInPostResponse
{
    public string Id { get; set; } = string.Empty;
    public string AuthorId { get; set; } = string.Empty;
    public string Commentary { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A LinkedIn Ads campaign to create or update.
/// </summary>
public class LinkedInCampaignRequest
{
    public string AccountId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal DailyBudget { get; set; }
    public decimal? TotalBudget { get; set; }
}

/// <summary>
/// A LinkedIn Ads campaign.
/// </summary>
public class LinkedInCampaignResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
}

/// <summary>
/// A LinkedIn Ads creative.
/// </summary>
public class LinkedInCreativeResponse
{
    public string Id { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Summed LinkedIn Ads metrics; rates are percentages.
/// </summary>
public class LinkedInAnalyticsResponse
{
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Spend { get; set; }
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
    public long Engagements { get; set; }
    public decimal EngagementRate { get; set; }
}

/// <summary>
/// A sponsored message ad.
/// </summary>
public class LinkedInMessageAdRequest
{
    public string CampaignId { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string MessageBody { get; set; } = string.Empty;
    public string? CallToAction { get; set; }
    public string? CallToActionUrl { get; set; }
}

/// <summary>
/// A button of a conversation ad: a link, or a follow-up message.
/// </summary>
public class LinkedInConversationButton
{
    public string Label { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? FollowUpMessage { get; set; }
}

/// <summary>
/// A lead generation form to create.
/// </summary>
public class LinkedInLeadGenFormRequest
{
    public string AccountId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string PrivacyPolicyUrl { get; set; } = string.Empty;
    public string? ThankYouMessage { get; set; }
    public string? ThankYouLandingPageUrl { get; set; }
    public List<LinkedInLeadGenQuestion> Questions { get; set; } = new();
}

/// <summary>
/// A lead generation form.
/// </summary>
public class LinkedInLeadGenFormResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
