using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.DataPipeline.Configuration;

/// <summary>
/// Configuration settings for eBay Sold Listings API (RapidAPI)
/// Provides eBay sold/completed listings data for price analysis
/// </summary>
public class EbaySoldListingsSettings
{
    /// <summary>
    /// RapidAPI host for eBay Average Selling Price API
    /// </summary>
    [Required]
    public string Host { get; set; } = "ebay-average-selling-price.p.rapidapi.com";

    /// <summary>
    /// Base URL for eBay Sold Listings API
    /// </summary>
    [Required]
    public string BaseUrl { get; set; } = "https://ebay-average-selling-price.p.rapidapi.com";

    /// <summary>
    /// HTTP client timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}
