/*
 * Request and response shapes for Pinterest boards, pins, ads and analytics. A pin's media names a
 * type plus an image or video URL, and targeting lists filters with optional age bounds. The
 * analytics request sets a date range and granularity, and its response totals counts, spend and
 * rates. Collections and shopping ad requests each point at an ad group by id.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public class PinterestPinMedia
{
    public string MediaType { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
}

public class PinterestBoardRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// New boards default to PUBLIC privacy.
    /// </summary>
    public string Privacy { get; set; } = "PUBLIC";
}

public class PinterestTargeting
{
    public List<string>? GeoLocations { get; set; }
    public List<string>? Interests { get; set; }
    public List<string>? Keywords { get; set; }
    public List<string>? Genders { get; set; }
    public int? AgeMin { get; set; }
    public int? AgeMax { get; set; }
}

public class PinterestAnalyticsRequest
{
    /// <summary>
    /// Start and end dates are not nullable, so an unset one holds the DateTime default rather than
    /// null.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<string>? PinIds { get; set; }
    public List<string>? CampaignIds { get; set; }
    /// <summary>
    /// Granularity defaults to DAY.
    /// </summary>
    public string Granularity { get; set; } = "DAY";
}

public class PinterestAnalyticsResponse
{
    public long Impressions { get; set; }
    public long Engagements { get; set; }
    public long Saves { get; set; }
    public long PinClicks { get; set; }
    public long OutboundClicks { get; set; }
    public decimal Spend { get; set; }
    public decimal Ctr { get; set; }
    public decimal EngagementRate { get; set; }
}

public class PinterestCollectionsRequest
{
    public string AdGroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? DestinationLink { get; set; }
    public string HeroMediaId { get; set; } = string.Empty;
    /// <summary>
    /// Secondary media starts as an empty list for each instance.
    /// </summary>
    public List<string> SecondaryMediaIds { get; set; } = new();
}

public class PinterestShoppingAdRequest
{
    public string AdGroupId { get; set; } = string.Empty;
    public string CatalogId { get; set; } = string.Empty;
    public string ProductGroupId { get; set; } = string.Empty;
}
