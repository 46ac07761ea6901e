/*
 * Request shapes for LinkedIn ads and campaigns. A carousel ad holds a list of cards, a
 * conversation ad holds a sender, an intro message and buttons, and a lead-gen question describes
 * one form field. The extended campaign request adds objective, format and bidding options on top
 * of its base request. The classes hold data only and call nothing.
 */
using NorraTia.Application.DTOs.Dpp;
namespace NorraTia.Application.Interfaces.Dpp;

public class LinkedInCarouselAdRequest
{
    public string CampaignId { get; set; } = string.Empty;
    public string Commentary { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list for each instance, so cards can be added without a null check.
    /// </summary>
    public List<LinkedInCarouselCard> Cards { get; set; } = new();
    /// <summary>
    /// Defaults to LEARN_MORE when the caller sets no call to action.
    /// </summary>
    public string CallToAction { get; set; } = "LEARN_MORE";
}

public class LinkedInCarouselCard
{
    public string? ImageUrn { get; set; }
    public string? LandingPageUrl { get; set; }
    public string Headline { get; set; } = string.Empty;
}

public class LinkedInConversationAdRequest
{
    public string CampaignId { get; set; } = string.Empty;
    public string? BannerImageUrn { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public string IntroMessage { get; set; } = string.Empty;
    public List<LinkedInConversationButton> Buttons { get; set; } = new();
}

public class LinkedInLeadGenQuestion
{
    /// <summary>
    /// A question can be given as a predefined field or as custom text; both are nullable here.
    /// </summary>
    public string? PredefinedField { get; set; }
    public string? CustomQuestion { get; set; }
    public string Type { get; set; } = "STANDARD";
    /// <summary>
    /// New questions start as required until IsRequired is cleared.
    /// </summary>
    public bool IsRequired { get; set; } = true;
}

public class LinkedInExtendedCampaignRequest : LinkedInCampaignRequest
{
    public LinkedInCampaignObjective? ObjectiveType { get; set; }
    public LinkedInCampaignType? CampaignType { get; set; }
    public LinkedInAdFormat? AdFormat { get; set; }
    public string? LeadGenFormId { get; set; }
    public string? BidStrategy { get; set; }
    public decimal? TargetCost { get; set; }
    public string? OptimizationTarget { get; set; }
}
