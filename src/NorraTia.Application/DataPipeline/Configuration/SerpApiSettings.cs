using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.DataPipeline.Configuration;

/// <summary>
/// SerpApi configuration
/// </summary>
public class SerpApiSettings
{
    /// <summary>
    /// SerpApi API key
    /// </summary>
    [Required]
    public string ApiKey { get; set; } = string.Empty;
    
    /// <summary>
    /// SerpApi base URL
    /// </summary>
    [Required]
    public string BaseUrl { get; set; } = "https://serpapi.com";
    
    /// <summary>
    /// Request timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    
    /// <summary>
    /// Enable rate limiting
    /// </summary>
    public bool EnableRateLimiting { get; set; } = true;
    
    /// <summary>
    /// Maximum monthly queries (free tier = 100)
    /// </summary>
    public int MonthlyQueryLimit { get; set; } = 100;
}
