using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.DataPipeline.Configuration;

/// <summary>
/// Configuration settings for Price Analytics API (RapidAPI)
/// Provides marketplace price aggregation from Amazon, eBay, Google Shopping, etc.
/// </summary>
public class PriceAnalyticsSettings
{
    /// <summary>
    /// RapidAPI host for Price Analytics API
    /// </summary>
    [Required]
    public string Host { get; set; } = "price-analytics.p.rapidapi.com";

    /// <summary>
    /// Base URL for Price Analytics API
    /// </summary>
    [Required]
    public string BaseUrl { get; set; } = "https://price-analytics.p.rapidapi.com";

    /// <summary>
    /// HTTP client timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 60;
}
