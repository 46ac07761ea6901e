/*
 * Option classes holding the endpoints, credentials, timeouts and quota numbers for the external
 * product-data sources: Bing search, eBay, Google Custom Search, and a RapidAPI group whose nested
 * classes each carry their own host and base URL. Two classes expose a SectionName constant naming
 * their configuration section. Properties marked [Required] fail DataAnnotations validation while
 * null or empty, so the empty ApiKey defaults must be replaced from configuration before such
 * validation passes.
 */
namespace NorraTia.Application.DataPipeline.Configuration;

using System.ComponentModel.DataAnnotations;

public class BingSearchSettings
{
    [Required]
    public string ApiKey { get; set; } = string.Empty;

    [Required]
    public string BaseUrl { get; set; } = "https://api.bing.microsoft.com";

    public string Market { get; set; } = "en-US";

    public int TimeoutSeconds { get; set; } = 30;

    public bool EnableRateLimiting { get; set; } = true;

    /// <summary>
    /// Quota values here and in the other classes are plain numbers; nothing in these classes
    /// counts calls or enforces them.
    /// </summary>
    public int MonthlyQueryLimit { get; set; } = 1000;
}

public class EbaySettings
{
    public const string SectionName = "eBay";

    /// <summary>
    /// The eBay credential fields default to empty and carry no [Required] attribute, unlike the
    /// Bing and RapidAPI keys, so validation alone will not reject a missing value.
    /// </summary>
    public string AppId { get; set; } = string.Empty;

    public string DevId { get; set; } = string.Empty;

    public string CertId { get; set; } = string.Empty;

    public string Environment { get; set; } = "Production";

    public string FindingApiUrl { get; set; } = "https://svcs.ebay.com/services/search/FindingService/v1";

    public string BrowseApiUrl { get; set; } = "https://api.ebay.com/buy/browse/v1";

    public string OAuthTokenUrl { get; set; } = "https://api.ebay.com/identity/v1/oauth2/token";

    /// <summary>
    /// GlobalId and MarketplaceId are separate properties that differ in hyphen versus underscore;
    /// changing one does not change the other.
    /// </summary>
    public string GlobalId { get; set; } = "EBAY-US";

    public string MarketplaceId { get; set; } = "EBAY_US";

    public int MaxResultsPerPage { get; set; } = 100;

    public int TimeoutSeconds { get; set; } = 30;

    public bool EnableRateLimiting { get; set; } = true;

    public int DailyCallLimit { get; set; } = 5000;
}

public class GoogleCustomSearchSettings
{
    public const string SectionName = "GoogleCustomSearch";

    public string ApiKey { get; set; } = string.Empty;

    public string EngineId { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = "https://www.googleapis.com/customsearch/v1";

    public bool SafeSearchEnabled { get; set; } = true;

    public int MaxResultsPerQuery { get; set; } = 10;

    public int TimeoutSeconds { get; set; } = 30;

    public int CacheDurationMinutes { get; set; } = 60;
}

public class RapidApiSettings
{
    [Required]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Each nested settings object starts as a new instance, so it is non-null and keeps its class
    /// defaults unless something assigns it.
    /// </summary>
    public RainforestApiSettings Rainforest { get; set; } = new();

    public MultiSourceSearchSettings MultiSourceSearch { get; set; } = new();

    public EbaySoldListingsSettings EbaySoldListings { get; set; } = new();

    public PriceAnalyticsSettings PriceAnalytics { get; set; } = new();

    public AliExpressDataHubSettings AliExpressDataHub { get; set; } = new();

    public EanLookupSettings EanLookup { get; set; } = new();
}

public class RainforestApiSettings
{
    [Required]
    public string Host { get; set; } = "rainforest2.p.rapidapi.com";

    [Required]
    public string BaseUrl { get; set; } = "https://rainforest2.p.rapidapi.com";

    public int MaxResultsPerPage { get; set; } = 100;

    public int TimeoutSeconds { get; set; } = 30;

    public bool EnableRateLimiting { get; set; } = true;

    public int MonthlyRequestLimit { get; set; } = 500;
}

public class MultiSourceSearchSettings
{
    [Required]
    public string Host { get; set; } = "real-time-product-search.p.rapidapi.com";

    [Required]
    public string BaseUrl { get; set; } = "https://real-time-product-search.p.rapidapi.com";

    public int TimeoutSeconds { get; set; } = 30;
}
