using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

#region Request/Response DTOs

/// <summary>
/// Request model for creating a TikTok campaign.
/// </summary>
public class TikTokCampaignRequest
{
    /// <summary>
    /// TikTok advertiser ID.
    /// </summary>
    public string AdvertiserId { get; set; } = string.Empty;

    /// <summary>
    /// Name of the campaign.
    /// </summary>
    public string CampaignName { get; set; } = string.Empty;

    /// <summary>
    /// Campaign objective type.
    /// </summary>
    public string ObjectiveType { get; set; } = "TRAFFIC";

    /// <summary>
    /// Budget mode for the campaign.
    /// </summary>
    public string BudgetMode { get; set; } = "BUDGET_MODE_DAY";

    /// <summary>
    /// Total budget in account currency.
    /// </summary>
    public decimal Budget { get; set; }

    /// <summary>
    /// Operation status.
    /// </summary>
    public string OperationStatus { get; set; } = "DISABLE";
}

/// <summary>
/// Request model for creating a TikTok ad group.
/// </summary>
public class TikTokAdGroupRequest
{
    /// <summary>
    /// Campaign ID this ad group belongs to.
    /// </summary>
    public string CampaignId { get; set; } = string.Empty;

    /// <summary>
    /// Display name of the ad group.
    /// </summary>
    public string AdgroupName { get; set; } = string.Empty;

    /// <summary>
    /// Promotion objective type.
    /// </summary>
    public string PromotionType { get; set; } = "WEBSITE";

    /// <summary>
    /// Placement type.
    /// </summary>
    public string PlacementType { get; set; } = "PLACEMENT_TYPE_AUTOMATIC";

    /// <summary>
    /// Budget mode for the ad group.
    /// </summary>
    public string BudgetMode { get; set; } = "BUDGET_MODE_DAY";

    /// <summary>
    /// Budget in account currency.
    /// </summary>
    public decimal Budget { get; set; }

    /// <summary>
    /// Billing event.
    /// </summary>
    public string BillingEvent { get; set; } = "CPC";

    /// <summary>
    /// Bid price in account currency.
    /// </summary>
    public decimal BidPrice { get; set; }

    /// <summary>
    /// Operation status.
    /// </summary>
    public string OperationStatus { get; set; } = "DISABLE";

    /// <summary>
    /// Targeting configuration.
    /// </summary>
    public TikTokTargeting? Targeting { get; set; }
}

/// <summary>
/// TikTok ad group response model.
/// </summary>
public class TikTokAdGroupResponse
{
    /// <summary>
    /// TikTok ad group ID.
    /// </summary>
    public string AdgroupId { get; set; } = string.Empty;

    /// <summary>
    /// Campaign ID this ad group belongs to.
    /// </summary>
    public string CampaignId { get; set; } = string.Empty;

    /// <summary>
    /// Display name of the ad group.
    /// </summary>
    public string AdgroupName { get; set; } = string.Empty;

    /// <summary>
    /// Operation status.
    /// </summary>
    public string OperationStatus { get; set; } = string.Empty;
}

/// <summary>
/// Targeting parameters for TikTok ads.
/// </summary>
public class TikTokTargeting
{
    /// <summary>
    /// Geographic location IDs.
    /// </summary>
    public List<string>? LocationIds { get; set; }

    /// <summary>
    /// Language codes for targeting.
    /// </summary>
    public List<string>? Languages { get; set; }

    /// <summary>
    /// Gender targeting.
    /// </summary>
    public List<string>? Genders { get; set; }

    /// <summary>
    /// Age group targeting.
    /// </summary>
    public List<string>? AgeGroups { get; set; }

    /// <summary>
    /// Interest category IDs.
    /// </summary>
    public List<string>? InterestCategoryIds { get; set; }

    /// <summary>
    /// Device models to target.
    /// </summary>
    public List<string>? DeviceModels { get; set; }

    /// <summary>
    /// Operating systems to target.
    /// </summary>
    public List<string>? OperatingSystems { get; set; }
}

/// <summary>
/// Request model for creating a TikTok ad within an ad group.
/// </summary>
public class TikTokAdRequest
{
    /// <summary>
    /// Ad group ID this ad belongs to.
    /// </summary>
    public string AdgroupId { get; set; } = string.Empty;

    /// <summary>
    /// Display name of the ad.
    /// </summary>
    public string AdName { get; set; } = string.Empty;

    /// <summary>
    /// Ad format.
    /// </summary>
    public string AdFormat { get; set; } = "SINGLE_VIDEO";

    /// <summary>
    /// Video ID.
    /// </summary>
    public string VideoId { get; set; } = string.Empty;

    /// <summary>
    /// Ad text/caption.
    /// </summary>
    public string? AdText { get; set; }

    /// <summary>
    /// Landing page URL.
    /// </summary>
    public string? LandingPageUrl { get; set; }

    /// <summary>
    /// Call to action button.
    /// </summary>
    public string CallToAction { get; set; } = "LEARN_MORE";

    /// <summary>
    /// Operation status.
    /// </summary>
    public string OperationStatus { get; set; } = "DISABLE";
}

/// <summary>
/// TikTok ad response model.
/// </summary>
public class TikTokAdResponse
{
    /// <summary>
    /// TikTok ad ID.
    /// </summary>
    public string AdId { get; set; } = string.Empty;

    /// <summary>
    /// Ad group ID this ad belongs to.
    /// </summary>
    public string AdgroupId { get; set; } = string.Empty;

    /// <summary>
    /// Display name of the ad.
    /// </summary>
    public string AdName { get; set; } = string.Empty;

    /// <summary>
    /// Operation status.
    /// </summary>
    public string OperationStatus { get; set; } = string.Empty;
}

/// <summary>
/// Request model for TikTok analytics.
/// </summary>
public class TikTokAnalyticsRequest
{
    /// <summary>
    /// TikTok advertiser ID.
    /// </summary>
    public string AdvertiserId { get; set; } = string.Empty;

    /// <summary>
    /// Start date for analytics period.
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// End date for analytics period.
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    /// Campaign IDs to filter analytics.
    /// </summary>
    public List<string>? CampaignIds { get; set; }

    /// <summary>
    /// Ad group IDs to filter analytics.
    /// </summary>
    public List<string>? AdgroupIds { get; set; }

    /// <summary>
    /// Ad IDs to filter analytics.
    /// </summary>
    public List<string>? AdIds { get; set; }

    /// <summary>
    /// Data granularity level.
    /// </summary>
    public string Granularity { get; set; } = "DAY";
}

/// <summary>
/// Request model for creating a TikTok Spark Ad (boosted organic content).
/// </summary>
public class TikTokSparkAdRequest
{
    /// <summary>
    /// Ad group ID to attach the spark ad to.
    /// </summary>
    public string AdgroupId { get; set; } = string.Empty;

    /// <summary>
    /// Landing page URL for the spark ad.
    /// </summary>
    public string? LandingPageUrl { get; set; }

    /// <summary>
    /// Display name of the spark ad.
    /// </summary>
    public string AdName { get; set; } = string.Empty;

    /// <summary>
    /// TikTok post/item ID of the organic content to boost.
    /// </summary>
    public string TiktokItemId { get; set; } = string.Empty;

    /// <summary>
    /// Authorization code from the TikTok creator/post owner.
    /// </summary>
    public string AuthCode { get; set; } = string.Empty;

    /// <summary>
    /// Call to action button type.
    /// </summary>
    public string CallToAction { get; set; } = "LEARN_MORE";

    /// <summary>
    /// Operation status.
    /// </summary>
    public string OperationStatus { get; set; } = "DISABLE";
}

/// <summary>
/// Request model for creating a TikTok Carousel Ad.
/// </summary>
public class TikTokCarouselAdRequest
{
    /// <summary>
    /// Ad group ID to attach the carousel ad to.
    /// </summary>
    public string AdgroupId { get; set; } = string.Empty;

    /// <summary>
    /// Landing page URL for the ad.
    /// </summary>
    public string? LandingPageUrl { get; set; }

    /// <summary>
    /// Display name of the ad.
    /// </summary>
    public string AdName { get; set; } = string.Empty;

    /// <summary>
    /// List of carousel cards.
    /// </summary>
    public List<TikTokCarouselCard> Cards { get; set; } = new();

    /// <summary>
    /// Call to action button type.
    /// </summary>
    public string CallToAction { get; set; } = "LEARN_MORE";

    /// <summary>
    /// Operation status.
    /// </summary>
    public string OperationStatus { get; set; } = "DISABLE";
}

/// <summary>
/// Individual card for a TikTok carousel ad.
/// </summary>
public class TikTokCarouselCard
{
    /// <summary>
    /// TikTok image ID for the card's static image.
    /// </summary>
    public string ImageId { get; set; } = string.Empty;
}

/// <summary>
/// Request model for creating a TikTok instant form lead ad.
/// </summary>
public class TikTokLeadFormRequest
{
    /// <summary>
    /// TikTok advertiser ID.
    /// </summary>
    public string AdvertiserId { get; set; } = string.Empty;

    /// <summary>
    /// Display name of the form.
    /// </summary>
    public string FormName { get; set; } = string.Empty;

    /// <summary>
    /// Form title.
    /// </summary>
    public string FormTitle { get; set; } = string.Empty;

    /// <summary>
    /// Optional form description.
    /// </summary>
    public string? FormDescription { get; set; }

    /// <summary>
    /// Privacy policy URL for the form.
    /// </summary>
    public string PrivacyPolicyUrl { get; set; } = string.Empty;

    /// <summary>
    /// Questions to display in the form.
    /// </summary>
    public List<TikTokLeadFormQuestion> Questions { get; set; } = new();

    /// <summary>
    /// Thank you message after form submission.
    /// </summary>
    public string? ThankYouMessage { get; set; }
}

/// <summary>
/// A question in a TikTok lead form.
/// </summary>
public class TikTokLeadFormQuestion
{
    /// <summary>
    /// Question type.
    /// </summary>
    public string? QuestionType { get; set; }

    /// <summary>
    /// Custom question text.
    /// </summary>
    public string? CustomQuestion { get; set; }

    /// <summary>
    /// Whether the question is required.
    /// </summary>
    public bool Required { get; set; } = true;

    /// <summary>
    /// Question kind.
    /// </summary>
    public string Type { get; set; } = "STANDARD";
}

#endregion
