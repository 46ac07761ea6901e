using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.DataPipeline.Configuration;

/// <summary>
/// Configuration settings for AliExpress DataHub API (RapidAPI)
/// </summary>
public class AliExpressDataHubSettings
{
    /// <summary>
    /// RapidAPI host for AliExpress DataHub
    /// </summary>
    [Required]
    public string Host { get; set; } = "aliexpress-datahub.p.rapidapi.com";

    /// <summary>
    /// Base URL for AliExpress DataHub API
    /// </summary>
    [Required]
    public string BaseUrl { get; set; } = "https://aliexpress-datahub.p.rapidapi.com";

    /// <summary>
    /// HTTP client timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}
