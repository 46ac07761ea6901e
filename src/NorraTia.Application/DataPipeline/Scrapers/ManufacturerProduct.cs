namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Common structure for manufacturer product catalog entries
/// </summary>
public record ManufacturerProduct
{
    /// <summary>
    /// Manufacturer SKU number (e.g., "17004")
    /// </summary>
    public string Sku { get; init; } = string.Empty;

    /// <summary>
    /// Product/model name (e.g., "PRR Class H10s 2-8-0")
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Product line (e.g., "Consolidation Series", "Legacy Heavy Haulers")
    /// </summary>
    public string? ProductLine { get; init; }

    /// <summary>
    /// Equipment type (e.g., "Steam Locomotive", "Diesel Locomotive", "Passenger Car")
    /// </summary>
    public string? ProductType { get; init; }

    /// <summary>
    /// Scale (e.g., "HO", "N", "O", "G", "Standard Gauge")
    /// </summary>
    public string? Scale { get; init; }

    /// <summary>
    /// Prototype railroad (e.g., "PRR", "Southern Pacific")
    /// </summary>
    public string? RoadName { get; init; }

    /// <summary>
    /// Prototype road number (e.g., "2318", "4449")
    /// </summary>
    public string? RoadNumber { get; init; }

    /// <summary>
    /// Era/decade (e.g., "Transition Era (1940s)", "Modern Era (2000s)")
    /// </summary>
    public string? Era { get; init; }

    /// <summary>
    /// Manufacturer's suggested retail price
    /// </summary>
    public decimal? Msrp { get; init; }

    /// <summary>
    /// Release/production date
    /// </summary>
    public DateTime? ReleaseDate { get; init; }

    /// <summary>
    /// Whether currently available for purchase
    /// </summary>
    public bool? IsCurrentlyAvailable { get; init; }

    /// <summary>
    /// Product image URL
    /// </summary>
    public string? ImageUrl { get; init; }

    /// <summary>
    /// Direct product page URL
    /// </summary>
    public string? ProductUrl { get; init; }

    /// <summary>
    /// Detailed product description
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Whether equipped with DCC decoder (locomotives)
    /// </summary>
    public bool? DccEquipped { get; init; }

    /// <summary>
    /// Whether has sound (locomotives)
    /// </summary>
    public bool? SoundEquipped { get; init; }

    /// <summary>
    /// Additional features (lighting, couplers, etc.)
    /// </summary>
    public string? Features { get; init; }
}
