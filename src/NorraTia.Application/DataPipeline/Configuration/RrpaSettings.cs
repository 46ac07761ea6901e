namespace NorraTia.Application.DataPipeline.Configuration;

/// <summary>
/// Configuration settings for RRPA (Rail Report Picture Archives) HTML scraping
/// </summary>
public class RrpaSettings
{
    /// <summary>
    /// Base URL for RRPA website
    /// </summary>
    public string BaseUrl { get; set; } = "https://www.rrpicturearchives.net";

    /// <summary>
    /// Mobile-optimized base URL for RRPA (faster, simpler HTML)
    /// </summary>
    public string MobileBaseUrl { get; set; } = "https://m.rrpicturearchives.net";

    /// <summary>
    /// HTTP request timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// User agent string to use for RRPA requests
    /// Identifies NorraTia as the requesting service
    /// </summary>
    public string UserAgent { get; set; } = "NorraTia/1.0 (+https://norratia.example)";

    /// <summary>
    /// Enable caching for RRPA HTML content
    /// </summary>
    public bool EnableCaching { get; set; } = true;

    /// <summary>
    /// Cache duration in minutes for scraped HTML content
    /// </summary>
    public int CacheDurationMinutes { get; set; } = 60;

    /// <summary>
    /// Enable health checks for RRPA connectivity
    /// </summary>
    public bool EnableHealthCheck { get; set; } = true;

    /// <summary>
    /// Contact email to include in User-Agent for good web citizenship
    /// </summary>
    public string ContactEmail { get; set; } = "info@rrpicturearchives.net";
}
