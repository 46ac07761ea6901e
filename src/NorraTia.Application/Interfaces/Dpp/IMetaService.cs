/*
 * Data shapes for Meta advertising and Instagram. Targeting and insights requests carry filters,
 * and the response classes carry counts, conversations and messages. Other request classes
 * describe Instagram posts, product catalogs, carousel cards and lead form questions.
 * MetaTargeting nests lists of geo locations and interests, and messages nest attachments. The
 * extended campaign request adds objective, Advantage+ and budget options to its base request, and
 * nothing here calls out or validates.
 */
using NorraTia.Application.DTOs.Dpp;
namespace NorraTia.Application.Interfaces.Dpp;

public class MetaTargeting
{
    /// <summary>
    /// Age bounds are nullable, so an unset bound stays null rather than becoming zero.
    /// </summary>
    public int? AgeMin { get; set; }
    public int? AgeMax { get; set; }
    public List<string>? Genders { get; set; }
    public List<MetaGeoLocation>? GeoLocations { get; set; }
    public List<MetaInterest>? Interests { get; set; }
    public List<string>? Locales { get; set; }
}

public class MetaGeoLocation
{
    public string? Country { get; set; }
    public string? Region { get; set; }
    public string? City { get; set; }
    public int? Radius { get; set; }
}

public class MetaInsightsRequest
{
    /// <summary>
    /// By default a request uses the last-seven-days preset at campaign level, with five fields:
    /// impressions, clicks, spend, ctr and cpc.
    /// </summary>
    public MetaDatePreset DatePreset { get; set; } = MetaDatePreset.Last7Days;
    public DateTime? DateStart { get; set; }
    public DateTime? DateEnd { get; set; }
    /// <summary>
    /// The initializer builds a new list for every instance, so adding a field to one request never
    /// changes another's defaults.
    /// </summary>
    public List<string> Fields { get; set; } = new() { "impressions", "clicks", "spend", "ctr", "cpc" };
    public string Level { get; set; } = "campaign";
}

public class MetaPageInsightsResponse
{
    public long PageViews { get; set; }
    public long PostEngagements { get; set; }
    public long PageImpressions { get; set; }
    public long PageReach { get; set; }
    public int NewFollowers { get; set; }
}

public class MetaInstagramPostRequest
{
    public string AccountId { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    /// <summary>
    /// Image, video and carousel URLs are separate nullable slots, and the class does not require
    /// any of them.
    /// </summary>
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public List<string>? CarouselUrls { get; set; }
}

public class MetaInstagramInsightsResponse
{
    public long Impressions { get; set; }
    public long Reach { get; set; }
    public int ProfileViews { get; set; }
    public int WebsiteClicks { get; set; }
    public int FollowerCount { get; set; }
}

public class MetaInstagramConversationResponse
{
    public string Id { get; set; } = string.Empty;
    public string? ParticipantId { get; set; }
    public string? ParticipantUsername { get; set; }
    public DateTime? UpdatedTime { get; set; }
    public int MessageCount { get; set; }
}

public class MetaInstagramMessageResponse
{
    public string Id { get; set; } = string.Empty;
    public string? Message { get; set; }
    public string? SenderId { get; set; }
    public DateTime? CreatedTime { get; set; }
    public bool IsUnsupported { get; set; }
    public List<MetaInstagramAttachment>? Attachments { get; set; }
}

public class MetaInstagramAttachment
{
    public string? Type { get; set; }
    public string? Url { get; set; }
}

public class MetaProductCatalogRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The vertical defaults to commerce.
    /// </summary>
    public string VerticalType { get; set; } = "commerce";
}

public class MetaAdvantagePlusSettings
{
    public bool AdvantageCreative { get; set; }
    public bool AdvantageAudience { get; set; }
    public bool AdvantageShoppingCampaign { get; set; }
    /// <summary>
    /// Only placements start enabled; the other three Advantage+ switches default to false.
    /// </summary>
    public bool AdvantagePlacements { get; set; } = true;
}

public class MetaCarouselCard
{
    public string Headline { get; set; } = string.Empty;
    public string? ImageHash { get; set; }
    public string? VideoId { get; set; }
    public string? Description { get; set; }
    public string? LinkUrl { get; set; }
}

public class MetaLeadFormQuestion
{
    public string? Label { get; set; }
    /// <summary>
    /// Questions default to the CUSTOM type, with Key and Options left null.
    /// </summary>
    public string Type { get; set; } = "CUSTOM";
    public string? Key { get; set; }
    public List<string>? Options { get; set; }
}

public class MetaExtendedCampaignRequest : MetaCampaignRequest
{
    public MetaCampaignObjective? OdaxObjective { get; set; }
    public MetaAdvantagePlusSettings? AdvantagePlus { get; set; }
    /// <summary>
    /// Budget optimization is off unless set, while the objective, the Advantage+ settings and the
    /// bid strategy stay null when omitted.
    /// </summary>
    public bool CampaignBudgetOptimization { get; set; }
    public string? BidStrategy { get; set; }
}
