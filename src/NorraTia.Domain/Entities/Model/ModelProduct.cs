using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Model;

/// <summary>
/// Model railroad product (locomotive, car, etc.)
/// </summary>
public class ModelProduct : BaseEntity
{
    public Guid ManufacturerId { get; private set; }
    public Guid? ProductLineId { get; private set; }

    // Identification
    public string? Sku { get; private set; }
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Product type. Values:
    /// Rolling Stock: "locomotive", "freight_car", "passenger_car", "maintenance_equipment",
    ///                "cabooses", "multiple_units", "trolley", "loads", "iso_containers"
    /// Structures: "building", "kit", "bridge", "tunnel", "retaining_wall", "culvert",
    ///             "weighbridge", "platform", "signal", "water_tower", "coaling_tower",
    ///             "transfer_table", "turntable", "fueling_station", "scenery", "lights", "animation"
    /// Railroad: "subway", "trolley"
    /// </summary>
    public string? ProductType { get; private set; }

    public string? Scale { get; private set; }

    // Real-World Prototype Links
    public Guid? PrototypeEquipmentId { get; private set; }
    public Guid? PrototypeStructureId { get; private set; }
    public Guid? PrototypeRailroadId { get; private set; }

    // Era & Road Information
    public string? RoadName { get; private set; }
    public string? RoadNumber { get; private set; }
    /// <summary>
    /// Era classification. Values based on prototype detail levels:
    /// Weathering: "polished", "weathered", "heavyweathered", "unlettered", "rundown"
    /// Decals: "none", "simple", "detailed", "complex"
    /// Eras: "1930-1940", "1940-1950", "1950-1960", "1960-1970", "1970-1980",
    ///       "1980-1990", "1990-2000", "2000-2010", "2010-2020", "current"
    /// </summary>
    public string? Era { get; private set; }

    // Features
    public string? Features { get; private set; } // JSON: features, accessories included

    // Pricing & Availability
    public decimal? Msrp { get; private set; }
    public DateTime? ReleaseDate { get; private set; }
    public bool? IsCurrentlyAvailable { get; private set; }

    // Ratings & Reviews
    public decimal? AverageRating { get; private set; }
    public int ReviewCount { get; private set; }

    // Images
    public string? ImageUrl { get; private set; }
    public string? ManufacturerUrl { get; private set; }
    public decimal? FirstPublicTeardownCostUsd { get; private set; }
    public string? QrCodeToken { get; private set; }
    public int? ModelReadinessScore { get; private set; }
    public int? Score { get; private set; }
    public string? DataStatus { get; private set; }

    // Navigation Properties
    public ModelManufacturer Manufacturer { get; private set; } = null!;
    public ModelProductLine? ProductLine { get; private set; }

    private readonly List<ModelReview> _reviews = new();
    public IReadOnlyCollection<ModelReview> Reviews => _reviews.AsReadOnly();

    private readonly List<ModelProductAvailability> _availability = new();
    public IReadOnlyCollection<ModelProductAvailability> Availability => _availability.AsReadOnly();

    private ModelProduct() { }

    /// <summary>
    /// Creates a product with no rating; AverageRating stays null until UpdateRating is called.
    /// </summary>
    public static ModelProduct Create(
        Guid manufacturerId,
        string name,
        string? sku = null,
        string? productType = null,
        string? scale = null)
    {
        return new ModelProduct
        {
            ManufacturerId = manufacturerId,
            Name = name,
            Sku = sku,
            ProductType = productType,
            Scale = scale,
            ReviewCount = 0
        };
    }

    public void SetProductLine(Guid productLineId)
    {
        ProductLineId = productLineId;
    }

    /// <summary>
    /// Link this model product to a real-world prototype entity.
    /// Only one prototype link per product — set the category that matches.
    /// </summary>
    public void SetPrototypeLinks(Guid? equipmentId = null, Guid? structureId = null, Guid? railroadId = null)
    {
        PrototypeEquipmentId = equipmentId;
        PrototypeStructureId = structureId;
        PrototypeRailroadId = railroadId;
    }

    /// <summary>
    /// Era takes free text; the documented values are not checked.
    /// </summary>
    public void SetRoadInfo(string? roadName, string? roadNumber, string? era)
    {
        RoadName = roadName;
        RoadNumber = roadNumber;
        Era = era;
    }

    /// <summary>
    /// Features is stored as given; it is not checked as JSON.
    /// </summary>
    public void SetFeatures(string? features)
    {
        Features = features;
    }

    /// <summary>
    /// All three fields are overwritten, so null clears a known price, date or availability.
    /// </summary>
    public void SetPricing(decimal? msrp, DateTime? releaseDate, bool? isAvailable)
    {
        Msrp = msrp;
        ReleaseDate = releaseDate;
        IsCurrentlyAvailable = isAvailable;
    }

    public void SetImages(string? imageUrl, string? manufacturerUrl)
    {
        ImageUrl = imageUrl;
        ManufacturerUrl = manufacturerUrl;
    }

    /// <summary>
    /// The caller supplies both values; no range is checked and the review list is not consulted.
    /// </summary>
    public void UpdateRating(decimal averageRating, int reviewCount)
    {
        AverageRating = averageRating;
        ReviewCount = reviewCount;
    }
}
