using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.DataPipeline.Configuration;

/// <summary>
/// Configuration settings for EAN-Lookup API (RapidAPI)
/// Provides EAN/UPC/ISBN to product name lookup
/// </summary>
public class EanLookupSettings
{
    /// <summary>
    /// RapidAPI host for EAN-Lookup API
    /// </summary>
    [Required]
    public string Host { get; set; } = "ean-lookup.p.rapidapi.com";

    /// <summary>
    /// Base URL for EAN-Lookup API
    /// </summary>
    [Required]
    public string BaseUrl { get; set; } = "https://ean-lookup.p.rapidapi.com";

    /// <summary>
    /// HTTP client timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Monthly request limit (EAN-Lookup offers 5,000 free requests/month)
    /// </summary>
    public int MonthlyRequestLimit { get; set; } = 5000;
}
