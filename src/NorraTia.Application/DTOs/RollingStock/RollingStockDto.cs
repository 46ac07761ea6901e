/*
 * Full read model of one rolling stock item for an organization. It covers identity across several
 * national numbering schemes, prototype match, physical and electrical specs, purchase and
 * valuation data, storage location, vision and 3D model results, QR code data, and counts of
 * related photos and maintenance logs. It holds no logic: whatever builds it must fill each
 * property, and any property left unset keeps the default declared here.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.DTOs.RollingStock;

public class RollingStockDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string ReportingMark { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public RollingStockType Type { get; set; }

    // Category/Subtype (FK to lookup tables)
    public int? CategoryId { get; set; }
    /// <summary>
    /// CategoryId and SubTypeId are nullable keys, and CategoryName and SubTypeName are separate
    /// strings, so this class lets a name be present or absent regardless of its id.
    /// </summary>
    public int? SubTypeId { get; set; }
    public string? CategoryName { get; set; }
    public string? SubTypeName { get; set; }

    // User overrides (e.g. "Private Passenger" categorized as Passenger Car)
    public string? TypeOverride { get; set; }
    /// <summary>
    /// The override strings sit beside Type and SubType rather than replacing them, so both the
    /// base values and the overrides travel together.
    /// </summary>
    public string? SubTypeOverride { get; set; }
    public bool IsPrivateOwner { get; set; }

    // ─── International Identification ───

    public string? EuropeanVehicleNumber { get; set; }

    public string? VehicleKeeperMarking { get; set; }

    public string? CountryCode { get; set; }

    public string? InteroperabilityCode { get; set; }

    // ─── Chinese National Railway ───
    public string? ChineseTypePrefix { get; set; }
    public string? ChineseSerialNumber { get; set; }
    public string? ChineseTypeName { get; set; }

    // ─── Japan Railways ───
    public string? JapaneseClassCode { get; set; }
    public string? JapaneseSeriesNumber { get; set; }
    public string? JapaneseUnitNumber { get; set; }

    // ─── Indian Railways ───
    public string? IndianZonalCode { get; set; }
    public string? IndianHindiAbbreviation { get; set; }
    public string? IndianSerialNumber { get; set; }

    // ─── OSJD ───
    public string? OsjdCode { get; set; }

    // ─── Australia ───
    public string? AustralianOperatorCode { get; set; }
    public string? AustralianClassNumber { get; set; }

    // ─── URVIS ───
    public string? UrvisIdentifier { get; set; }

    // ─── Custom ───
    public string? CustomIdentifier { get; set; }
    public string? AlternateIdentifiers { get; set; }

    /// <summary>
    /// HasPrototypeMatch is its own flag and is not computed from PrototypeId being non-null.
    /// </summary>
    public Guid? PrototypeId { get; set; }
    public bool HasPrototypeMatch { get; set; }
    public decimal? PrototypeMatchConfidence { get; set; }
    public DateTime? PrototypeMatchedAt { get; set; }

    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? ManufacturerSku { get; set; }
    public int? YearManufactured { get; set; }
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public decimal? Weight { get; set; }
    public string? Color { get; set; }
    public string? AarType { get; set; }
    /// <summary>
    /// This SubType is a free-text string, separate from SubTypeId, SubTypeName and SubTypeOverride
    /// above.
    /// </summary>
    public string? SubType { get; set; }
    public string? Era { get; set; }
    public RailroadEra? RetiredEra { get; set; }
    public string? Class { get; set; }
    public string? CouplerType { get; set; }
    public string? TruckType { get; set; }
    public string? TruckManufacturer { get; set; }
    public string? WheelManufacturer { get; set; }
    public decimal? WheelDiameter { get; set; }
    public bool HasSound { get; set; }
    public bool HasDcc { get; set; }
    public string? DccAddress { get; set; }
    public string? PowerType { get; set; }
    public string? DecoderBrand { get; set; }
    public string? CatalogNumber { get; set; }
    public int? PullingCapacityLevel { get; set; }
    public int? PullingCapacity2Percent { get; set; }
    public int? PullingCapacity4Percent { get; set; }
    public int? TopSpeedScaleMph { get; set; }
    public string? ContactTypeEndA { get; set; }
    public string? ContactTypeEndB { get; set; }
    public decimal? DistFromEndA { get; set; }
    public decimal? DistFromEndB { get; set; }
    public bool IsWeathered { get; set; }
    public bool IsKitBashed { get; set; }
    /// <summary>
    /// Nullable, so an item can have no default post-sale action.
    /// </summary>
    public PostSaleAction? DefaultPostSaleAction { get; set; }
    public ItemCondition Condition { get; set; }
    public decimal? PurchasePrice { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? PurchaseFrom { get; set; }
    public decimal? CurrentValue { get; set; }
    public DateTime? LastValuationDate { get; set; }
    public decimal? InsuranceValue { get; set; }
    public DateTime? AppraisalDate { get; set; }
    public string? InsuranceNotes { get; set; }
    public InventoryStatus Status { get; set; }
    public Guid? LocationId { get; set; }
    public string? LocationName { get; set; }
    public string? StorageLocation { get; set; }
    /// <summary>
    /// Structured vision output travels with its own confidence value and analysis time.
    /// </summary>
    public VisionAnalysisResult? VisionResults { get; set; }
    public decimal? VisionConfidence { get; set; }
    public DateTime? LastAnalyzedAt { get; set; }
    public string? Model3DUrl { get; set; }
    public string? Model3DStatus { get; set; }
    public DateTime? Model3DGeneratedAt { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Counts of related records are carried as plain integers; this class does not hold the photos
    /// or logs themselves.
    /// </summary>
    public int PhotoCount { get; set; }
    public int MaintenanceLogCount { get; set; }
    public bool HasActiveListing { get; set; }
    public bool IsDuplicate { get; set; }
    public Guid? ParentItemId { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// RollingStockType has the same enum type as Type above but is a separate property, and
    /// nothing here keeps the two equal, so readers should check which one their source fills.
    /// </summary>
    public RollingStockType RollingStockType { get; set; }
    public string? PrimaryPhotoUrl { get; set; }
    public string? ModelName { get; set; }
    public DateTime? LastMaintenanceDate { get; set; }
    public string? CurrentLocation { get; set; }
    public string? PurchaseSource { get; set; }
    public string? DecoderManufacturer { get; set; }
    public string? DecoderModel { get; set; }
    /// <summary>
    /// IsSoundEquipped is separate from HasSound, and DecoderManufacturer and DecoderModel are
    /// separate from DecoderBrand; each of these is set independently.
    /// </summary>
    public bool IsSoundEquipped { get; set; }
    public string? Description { get; set; }
    public string? PhotoUrl { get; set; }
    public string? QrCodeId { get; set; }
    public string? QrCodeUrl { get; set; }
    public bool IsPublicQr { get; set; }
    public DateTime? QrCodeGeneratedAt { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to RMCS, so an item built without an explicit system reports RMCS rather than the
    /// enum's zero value.
    /// </summary>
    public IdentificationSystem IdentificationSystem { get; set; } = IdentificationSystem.RMCS;
    public string Scale { get; set; } = string.Empty;
    /// <summary>
    /// IntroducedEra defaults to Modern, whereas RetiredEra above is nullable and starts empty.
    /// </summary>
    public RailroadEra IntroducedEra { get; set; } = RailroadEra.Modern;
    public bool IsDetectable { get; set; } = true;
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Tags and CustomFields start as empty collections rather than null unless a caller assigns
    /// null. The dictionary's values are typed as object, so their concrete types depend on
    /// whatever filled it.
    /// </summary>
    public Dictionary<string, object> CustomFields { get; set; } = [];
    /// <summary>
    /// DerivedStatus is a string defaulting to "Active" and is kept apart from the Status enum;
    /// this class does not compute it from Status.
    /// </summary>
    public string DerivedStatus { get; set; } = "Active";
    public List<string> PhotoUrls { get; set; } = [];
    /// <summary>
    /// IsOperational and IsDetectable both default to true, so an item whose builder leaves them
    /// unset counts as both.
    /// </summary>
    public bool IsOperational { get; set; } = true;
}
