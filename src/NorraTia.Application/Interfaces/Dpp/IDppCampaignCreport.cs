using NorraTia.Application.DTOs.Dpp;
namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Request model for creating Google Ads campaigns
/// </summary>
public class GoogleCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Channel type, status and delivery method are free strings; the defaults hold only when the
    /// caller leaves them unset, and no value is checked against a fixed set here.
    /// </summary>
    public string AdvertisingChannelType { get; set; } = "SEARCH";
    /// <summary>
    /// New campaigns default to paused, so a request that omits status creates nothing that spends
    /// until it is enabled.
    /// </summary>
    public string Status { get; set; } = "PAUSED";
    public string? BiddingStrategy { get; set; }
    /// <summary>
    /// Null means no budget was given, which differs from an explicit zero budget.
    /// </summary>
    public decimal? Budget { get; set; }
    /// <summary>
    /// Both dates are optional and nothing here requires the start to precede the end.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string BudgetDeliveryMethod { get; set; } = "STANDARD";
    public GoogleCampaignTargeting? Targeting { get; set; }
}

/// <summary>
/// Targeting settings for Google Ads campaigns
/// </summary>
public class GoogleCampaignTargeting
{
    public List<string>? GeoTargetConstants { get; set; }
    public List<string>? Languages { get; set; }
    public List<string>? Devices { get; set; }
}

/// <summary>
/// Request model for creating Google Ads ads
/// </summary>
public class GoogleAdRequest
{
    /// <summary>
    /// Each ad-format property is optional and nothing in this model enforces that exactly one is
    /// set; the caller decides what to do when several or none are filled.
    /// </summary>
    public string AdGroupResourceName { get; set; } = string.Empty;
    public GoogleResponsiveSearchAd? ResponsiveSearchAd { get; set; }
    public GoogleResponsiveDisplayAd? ResponsiveDisplayAd { get; set; }
    public GoogleVideoAd? VideoAd { get; set; }
}

/// <summary>
/// Responsive Search Ad model
/// </summary>
public class GoogleResponsiveSearchAd
{
    public List<string> Headlines { get; set; } = new();
    public List<string> Descriptions { get; set; } = new();
    /// <summary>
    /// Path1 defaults to empty rather than null, so an unset path arrives as an empty string.
    /// </summary>
    public string Path1 { get; set; } = string.Empty;
    public string? Path2 { get; set; }
    public List<string> FinalUrls { get; set; } = new();
}

/// <summary>
/// Responsive Display Ad model
/// </summary>
public class GoogleResponsiveDisplayAd
{
    public List<string> Headlines { get; set; } = new();
    public string LongHeadline { get; set; } = string.Empty;
    public List<string> Descriptions { get; set; } = new();
    public string BusinessName { get; set; } = string.Empty;
    public List<string> MarketingImages { get; set; } = new();
    public List<string> SquareMarketingImages { get; set; } = new();
    public List<string>? LogoImages { get; set; }
    public List<string> FinalUrls { get; set; } = new();
}

/// <summary>
/// Video Ad model
/// </summary>
public class GoogleVideoAd
{
    public string VideoId { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string Description1 { get; set; } = string.Empty;
    public string? Description2 { get; set; }
    public string DisplayUrl { get; set; } = string.Empty;
    public List<string> FinalUrls { get; set; } = new();
}

/// <summary>
/// Google Ads performance metrics request
/// </summary>
public class GoogleMetricsRequest
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Defaults apply only when the caller sends no list; any list supplied replaces all five names
    /// rather than adding to them.
    /// </summary>
    public List<string> Metrics { get; set; } = new() { "impressions", "clicks", "cost_micros", "ctr", "average_cpc" };
    public List<string>? Segments { get; set; }
}

/// <summary>
/// YouTube daily metric data point
/// </summary>
public class YouTubeDailyMetric
{
    public DateTime Date { get; set; }
    public long Views { get; set; }
    public long EstimatedMinutesWatched { get; set; }
    public long SubscribersGained { get; set; }
}

/// <summary>
/// Google asset group response model
/// </summary>
public class GoogleAssetGroupResponse
{
    public string ResourceName { get; set; } = string.Empty;
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string FinalUrl { get; set; } = string.Empty;
    public string? DisplayUrlPath1 { get; set; }
    public string? DisplayUrlPath2 { get; set; }
    public List<GoogleAssetGroupAssetResponse> Assets { get; set; } = new();
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    /// <summary>
    /// Conversions is an int while clicks and impressions are long, so fractional conversion counts
    /// cannot be held here.
    /// </summary>
    public int Conversions { get; set; }
    public decimal Cost { get; set; }
}

/// <summary>
/// Google asset group asset request model
/// </summary>
public class GoogleAssetGroupAssetRequest
{
    /// <summary>
    /// Either an existing asset name or text content may describe the asset; both are nullable and
    /// neither is required by this model.
    /// </summary>
    public string? AssetResourceName { get; set; }
    public string AssetType { get; set; } = string.Empty;
    public string? TextContent { get; set; }
    public string? FieldType { get; set; }
}

/// <summary>
/// Google asset group asset response model
/// </summary>
public class GoogleAssetGroupAssetResponse
{
    public string ResourceName { get; set; } = string.Empty;
    public string AssetType { get; set; } = string.Empty;
    public string? TextContent { get; set; }
    public string? AssetResourceName { get; set; }
    public string? PerformanceLabel { get; set; }
}

/// <summary>
/// Google audience signals model for Performance Max asset groups
/// </summary>
public class GoogleAudienceSignals
{
    public List<string>? AudienceSegments { get; set; }
    public List<string>? CustomAudiences { get; set; }
    public List<GoogleSearchTheme>? SearchThemes { get; set; }
}

/// <summary>
/// Google search theme for audience signals
/// </summary>
public class GoogleSearchTheme
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Google product group request model
/// </summary>
public class GoogleProductGroupRequest
{
    public string AdGroupResourceName { get; set; } = string.Empty;
    /// <summary>
    /// A null parent marks the root of the product group tree; a subdivision node is one that has
    /// children beneath it.
    /// </summary>
    public string? ParentResourceName { get; set; }
    public GoogleProductDimension? Dimension { get; set; }
    public bool IsSubdivision { get; set; }
    /// <summary>
    /// Despite the micros name this is a decimal, so callers must agree on whether it holds micros
    /// or currency units; one of the two scales a bid by a million against the other.
    /// </summary>
    public decimal? CpcBidMicros { get; set; }
}

/// <summary>
/// Google product dimension model
/// </summary>
public class GoogleProductDimension
{
    public string Type { get; set; } = string.Empty;
    public string? Value { get; set; }
    /// <summary>
    /// Level is optional and only meaningful for dimension types that have levels.
    /// </summary>
    public int? Level { get; set; }
}

/// <summary>
/// Google product group response model
/// </summary>
public class GoogleProductGroupResponse
{
    public string ResourceName { get; set; } = string.Empty;
    public long Id { get; set; }
    public string? ParentResourceName { get; set; }
    public GoogleProductDimension? Dimension { get; set; }
    public bool IsSubdivision { get; set; }
    public decimal? CpcBidMicros { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Cost { get; set; }
    public int Conversions { get; set; }
}

/// <summary>
/// Google Demand Gen Ad request model
/// </summary>
public class GoogleDemandGenAdRequest
{
    /// <summary>
    /// As with GoogleAdRequest, at most one of the three ad formats is expected but none is
    /// enforced.
    /// </summary>
    public string AdGroupResourceName { get; set; } = string.Empty;
    public GoogleDemandGenCarouselAd? CarouselAd { get; set; }
    public GoogleDemandGenVideoAd? VideoAd { get; set; }
    public GoogleDemandGenImageAd? ImageAd { get; set; }
}

/// <summary>
/// Google carousel card model
/// </summary>
public class GoogleCarouselCard
{
    public string Headline { get; set; } = string.Empty;
    public string ImageAsset { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string FinalUrl { get; set; } = string.Empty;
}

/// <summary>
/// Google Demand Gen video ad model
/// </summary>
public class GoogleDemandGenVideoAd
{
    public string VideoAsset { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string LongHeadline { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string BusinessName { get; set; } = string.Empty;
    public List<string> FinalUrls { get; set; } = new();
    public string? CallToAction { get; set; }
    public string? LogoAsset { get; set; }
}

/// <summary>
/// Google customer match request model
/// </summary>
public class GoogleCustomerMatchRequest
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string MembershipStatus { get; set; } = "OPEN";
    public string UploadKeyType { get; set; } = "CONTACT_INFO";
    /// <summary>
    /// The default of 10000 days applies unless the caller overrides it; setting null leaves the
    /// property unset instead of falling back to that default.
    /// </summary>
    public int? MembershipLifeSpanDays { get; set; } = 10000;
}

/// <summary>
/// Google customer match members request model
/// </summary>
public class GoogleCustomerMatchMembersRequest
{
    public List<GoogleCustomerMatchMember> Members { get; set; } = new();
}

/// <summary>
/// Google customer match member model
/// </summary>
public class GoogleCustomerMatchMember
{
    /// <summary>
    /// These fields carry values that the caller has already hashed; nothing in this model hashes
    /// or normalises them.
    /// </summary>
    public string? HashedEmail { get; set; }
    public string? HashedPhoneNumber { get; set; }
    public string? HashedFirstName { get; set; }
    public string? HashedLastName { get; set; }
    public string? CountryCode { get; set; }
    public string? ZipCode { get; set; }
    public string? UserId { get; set; }
    public string? MobileId { get; set; }
}

/// <summary>
/// Google Keyword Planner request model
/// </summary>
public class GoogleKeywordPlanRequest
{
    public List<string> SeedKeywords { get; set; } = new();
    public string? SeedUrl { get; set; }
    public string Language { get; set; } = "en";
    public List<string>? GeoTargetConstants { get; set; }
    /// <summary>
    /// Upper bound on returned ideas; paging continues through NextPageToken in the response.
    /// </summary>
    public int MaxResults { get; set; } = 50;
    public bool IncludeAdultKeywords { get; set; }
}

/// <summary>
/// Google Keyword Planner response model
/// </summary>
public class GoogleKeywordPlanResponse
{
    /// <summary>
    /// Null when no further page of ideas is available.
    /// </summary>
    public string? NextPageToken { get; set; }
    public List<GoogleKeywordIdea> KeywordIdeas { get; set; } = new();
}

/// <summary>
/// Google keyword idea model
/// </summary>
public class GoogleKeywordIdea
{
    public string Keyword { get; set; } = string.Empty;
    /// <summary>
    /// Nullable because a keyword idea may come back without volume or bid data.
    /// </summary>
    public long? AvgMonthlySearches { get; set; }
    public string? Competition { get; set; }
    /// <summary>
    /// Bid range stays in micros, so 1500000 stands for 1.5 in the account currency.
    /// </summary>
    public decimal? LowTopOfPageBidMicros { get; set; }
    public decimal? HighTopOfPageBidMicros { get; set; }
    public List<GoogleMonthlySearchVolume>? MonthlySearchVolumes { get; set; }
}

/// <summary>
/// Google monthly search volume model
/// </summary>
public class GoogleMonthlySearchVolume
{
    public int Year { get; set; }
    /// <summary>
    /// Month is held as a plain number with no range check.
    /// </summary>
    public int Month { get; set; }
    public long MonthlySearches { get; set; }
}

/// <summary>
/// Google keyword forecast response model
/// </summary>
public class GoogleKeywordForecastResponse
{
    public List<GoogleKeywordForecast> Forecasts { get; set; } = new();
    public GoogleAggregateForecast? AggregateForecast { get; set; }
}

/// <summary>
/// Google keyword forecast model
/// </summary>
public class GoogleKeywordForecast
{
    public string Keyword { get; set; } = string.Empty;
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Cost { get; set; }
    public int Conversions { get; set; }
    /// <summary>
    /// Ctr is stored as a ratio or percentage as supplied; nothing here fixes its scale.
    /// </summary>
    public decimal Ctr { get; set; }
    public decimal AverageCpc { get; set; }
}

/// <summary>
/// Google aggregate forecast model
/// </summary>
public class GoogleAggregateForecast
{
    /// <summary>
    /// Aggregate totals come from the source and are not recomputed from the per-keyword list, so
    /// the two may differ.
    /// </summary>
    public long TotalImpressions { get; set; }
    public long TotalClicks { get; set; }
    public decimal TotalCost { get; set; }
    public int TotalConversions { get; set; }
    public decimal AverageCtr { get; set; }
    public decimal AverageCpc { get; set; }
}

/// <summary>
/// LinkedIn targeting model
/// </summary>
public class LinkedInTargeting
{
    public List<string>? Locations { get; set; }
    public List<string>? Industries { get; set; }
    public List<string>? JobFunctions { get; set; }
    public List<string>? Seniorities { get; set; }
    public List<string>? Skills { get; set; }
    public List<string>? CompanySizes { get; set; }
    /// <summary>
    /// Age bounds are optional and nothing checks that the minimum is at or below the maximum.
    /// </summary>
    public int? AgeMin { get; set; }
    public int? AgeMax { get; set; }
}

/// <summary>
/// LinkedIn creative request model
/// </summary>
public class LinkedInCreativeRequest
{
    public string CampaignId { get; set; } = string.Empty;
    /// <summary>
    /// Creative type and call to action default to string constants and are never validated in this
    /// model.
    /// </summary>
    public string Type { get; set; } = "SPONSORED_STATUS_UPDATE";
    public string Commentary { get; set; } = string.Empty;
    public string? DestinationUrl { get; set; }
    public string CallToAction { get; set; } = "LEARN_MORE";
    public List<string>? MediaIds { get; set; }
}

/// <summary>
/// LinkedIn analytics request model
/// </summary>
public class LinkedInAnalyticsRequest
{
    /// <summary>
    /// Nothing here checks that the start date falls on or before the end date; the granularity
    /// string sets how results are bucketed.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Null leaves the choice of campaigns to the code that handles the request.
    /// </summary>
    public List<string>? CampaignIds { get; set; }
    public string Granularity { get; set; } = "DAILY";
}
