/*
 * Describes two Google Demand Gen ad shapes: a single image with one headline and description, and
 * a carousel of cards sharing one business name, headline and description. Both carry a FinalUrls
 * list that starts empty, and optional fields such as call to action stay null when unset.
 */
using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A single-image Demand Gen ad.
/// </summary>
public class GoogleDemandGenImageAd
{
    public string ImageAsset { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string BusinessName { get; set; } = string.Empty;
    public List<string> FinalUrls { get; set; } = new();
    public string? CallToAction { get; set; }
    public string? LogoAsset { get; set; }
}

/// <summary>
/// A carousel Demand Gen ad.
/// </summary>
public class GoogleDemandGenCarouselAd
{
    public string BusinessName { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? CallToAction { get; set; }
    /// <summary>
    /// Starts empty; the carousel's own text sits beside these cards, not inside them.
    /// </summary>
    public List<GoogleCarouselCard> Cards { get; set; } = new();
    public List<string> FinalUrls { get; set; } = new();
}
