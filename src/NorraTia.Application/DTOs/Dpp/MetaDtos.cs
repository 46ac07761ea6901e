using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A Meta Ads campaign to create or update; budgets are in currency units.
/// </summary>
public class MetaCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? SpecialAdCategories { get; set; }
    public decimal? DailyBudget { get; set; }
    public decimal? LifetimeBudget { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// A Meta Ads campaign.
/// </summary>
public class MetaCampaignResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime? CreatedTime { get; set; }
    public DateTime? UpdatedTime { get; set; }
}

/// <summary>
/// A Meta ad set to create or update.
/// </summary>
public class MetaAdSetRequest
{
    public string CampaignId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? BillingEvent { get; set; }
    public string? OptimizationGoal { get; set; }
    public decimal? DailyBudget { get; set; }
    public decimal? LifetimeBudget { get; set; }
    public MetaTargeting? Targeting { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// A Meta ad set.
/// </summary>
public class MetaAdSetResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// A Meta ad with its creative.
/// </summary>
public class MetaAdRequest
{
    public string AdSetId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public MetaCreative Creative { get; set; } = new();
}

/// <summary>
/// The link creative of a Meta ad.
/// </summary>
public class MetaCreative
{
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? LinkUrl { get; set; }
    public string? CallToAction { get; set; }
    public string? ImageHash { get; set; }
}

/// <summary>
/// A Meta ad.
/// </summary>
public class MetaAdResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string AdSetId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// An interest used in Meta targeting.
/// </summary>
public class MetaInterest
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// A Meta ad account; amounts are in currency units.
/// </summary>
public class MetaAdAccountResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? AccountStatus { get; set; }
    public string? Currency { get; set; }
    public decimal? AmountSpent { get; set; }
    public decimal? SpendCap { get; set; }
}

/// <summary>
/// A Meta custom audience.
/// </summary>
public class MetaAudienceResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int ApproximateCount { get; set; }
    public string Subtype { get; set; } = string.Empty;
}

/// <summary>
/// An asset (e.g. a page) owned by a Meta business.
/// </summary>
public class MetaBusinessAssetResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

/// <summary>
/// A Facebook page the user manages.
/// </summary>
public class MetaPageResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? AccessToken { get; set; }
    public int Followers { get; set; }
}

/// <summary>
/// Page details to change; empty members are left as they are.
/// </summary>
public class MetaPageMetadataRequest
{
    public string? About { get; set; }
    public string? Description { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
}

/// <summary>
/// A page's public details.
/// </summary>
public class MetaPageMetadataResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? About { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Website { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public MetaPageLocation? Location { get; set; }
}

/// <summary>
/// A page's address and position.
/// </summary>
public class MetaPageLocation
{
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Country { get; set; }
    public string? Zip { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}

/// <summary>
/// A post to publish on a page, now or at ScheduledPublishTime.
/// </summary>
public class MetaPostRequest
{
    public string PageId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Link { get; set; }
    public DateTime? ScheduledPublishTime { get; set; }
}

/// <summary>
/// A page post with its counts.
/// </summary>
public class MetaPostResponse
{
    public string Id { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime? CreatedTime { get; set; }
    public string? PermalinkUrl { get; set; }
    public int Likes { get; set; }
    public int Comments { get; set; }
    public int Shares { get; set; }
}

/// <summary>
/// A comment on a page post.
/// </summary>
public class MetaCommentResponse
{
    public string Id { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime? CreatedTime { get; set; }
    public int LikeCount { get; set; }
    public string? FromId { get; set; }
    public string? FromName { get; set; }
}

/// <summary>
/// An Instagram business account linked to a page.
/// </summary>
public class MetaInstagramAccountResponse
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? ProfilePictureUrl { get; set; }
    public int FollowersCount { get; set; }
    public int MediaCount { get; set; }
}

/// <summary>
/// A comment on Instagram media, with its replies.
/// </summary>
public class MetaInstagramCommentResponse
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? Username { get; set; }
    public DateTime? Timestamp { get; set; }
    public int LikeCount { get; set; }
    public List<MetaInstagramCommentResponse>? Replies { get; set; }
}

/// <summary>
/// Meta Ads insights of a campaign, ad set or ad.
/// </summary>
public class MetaInsightsResponse
{
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Spend { get; set; }
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
    public long Reach { get; set; }
    public int VideoViews { get; set; }
    public int Conversions { get; set; }
}

/// <summary>
/// A carousel ad of several cards.
/// </summary>
public class MetaCarouselAdRequest
{
    public string AdSetId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? LinkUrl { get; set; }
    public string? CallToAction { get; set; }
    public List<MetaCarouselCard> Cards { get; set; } = new();
}

/// <summary>
/// A full-screen Stories or Reels ad.
/// </summary>
public class MetaStoriesAdRequest
{
    public string AdSetId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsReels { get; set; }
    public string? VideoId { get; set; }
    public string? ImageHash { get; set; }
    public string? PrimaryText { get; set; }
    public string? LinkUrl { get; set; }
    public string? CallToAction { get; set; }
}

/// <summary>
/// A collection ad: a cover image or video above catalog products.
/// </summary>
public class MetaCollectionAdRequest
{
    public string AdSetId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? CoverImageHash { get; set; }
    public string? CoverVideoId { get; set; }
    public string? InstantExperienceId { get; set; }
    public List<string>? ProductSetIds { get; set; }
}

/// <summary>
/// A lead form to create on a page.
/// </summary>
public class MetaLeadFormRequest
{
    public string PageId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string PrivacyPolicyUrl { get; set; } = string.Empty;
    public string? ThankYouPageUrl { get; set; }
    public string? ContextCardHeadline { get; set; }
    public string? ContextCardContent { get; set; }
    public List<MetaLeadFormQuestion> Questions { get; set; } = new();
}

/// <summary>
/// A page's lead form.
/// </summary>
public class MetaLeadFormResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int LeadsCount { get; set; }
}

/// <summary>
/// A product catalog of a Meta business.
/// </summary>
public class MetaProductCatalogResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int ProductCount { get; set; }
    public string? VerticalType { get; set; }
}

/// <summary>
/// A product to add to a catalog; Price is in currency units.
/// </summary>
public class MetaCatalogProductRequest
{
    public string RetailerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string? Availability { get; set; }
    public string? Condition { get; set; }
    public string? Brand { get; set; }
    public string? Category { get; set; }
}

/// <summary>
/// A product in a catalog; Price is in currency units.
/// </summary>
public class MetaCatalogProductResponse
{
    public string Id { get; set; } = string.Empty;
    public string RetailerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? Currency { get; set; }
    public string? ImageUrl { get; set; }
    public string? Availability { get; set; }
}
