/*
 * Gathers every input needed to create one rolling stock item as a plain set of settable
 * properties, with no logic of its own. Through ICommand<CreateRollingStockResult>, whatever
 * processes it is typed to answer with a CreateRollingStockResult. Most inputs are nullable, so a
 * value the caller leaves out stays null, while a few carry fixed defaults set at construction.
 * Several identification schemes sit side by side as separate field groups, and nothing here makes
 * the caller fill only one group or checks that fields agree with each other.
 */
using NorraTia.Application.DTOs;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// The generic argument ties this command to its result type, so the item's identity and any
/// duplicate or quota outcome come back in CreateRollingStockResult rather than on this object.
/// </summary>
public class CreateRollingStockCommand : ICommand<CreateRollingStockResult>
{
    /// <summary>
    /// A Guid value type, so if the caller never sets it, it holds Guid.Empty; this class does not
    /// reject that.
    /// </summary>
    public Guid OrganizationId { get; set; }
    
    // Core Identification
    public string ReportingMark { get; set; } = string.Empty;
    /// <summary>
    /// ReportingMark starts as an empty string rather than null, but these nearby identity fields
    /// start as null when not given.
    /// </summary>
    public string? RoadNumber { get; set; }
    public string? RoadName { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// A non-nullable enum, so an unset Type holds the enum's zero value, whichever member that is.
    /// </summary>
    public RollingStockType Type { get; set; }
    /// <summary>
    /// The numeric ids and the two override strings below are independent properties; nothing here
    /// links an override to its id or requires either one.
    /// </summary>
    public int? CategoryId { get; set; }
    public int? SubTypeId { get; set; }
    public string? TypeOverride { get; set; }
    public string? SubTypeOverride { get; set; }
    public bool IsPrivateOwner { get; set; } = false;

    // EVN Fields
    public string? EuropeanVehicleNumber { get; set; }
    public string? VehicleKeeperMarking { get; set; }
    public string? CountryCode { get; set; }
    public string? InteroperabilityCode { get; set; }
    public string? TechnicalCharacteristicsCode { get; set; }

    // CRMW Fields
    public string? ChineseTypePrefix { get; set; }
    public string? ChineseSerialNumber { get; set; }
    public string? ChineseTypeName { get; set; }
    public string? ChineseLocomotiveWorks { get; set; }

    // JRNV Fields
    public string? JapaneseClassCode { get; set; }
    public string? JapaneseSeriesNumber { get; set; }
    public string? JapaneseUnitNumber { get; set; }
    public string? JapaneseFormationNumber { get; set; }

    // IRNV Fields
    public string? IndianZonalCode { get; set; }
    public string? IndianHindiAbbreviation { get; set; }
    public string? IndianSerialNumber { get; set; }
    public string? IndianClassCode { get; set; }

    // OSJD Fields
    public string? OsjdCode { get; set; }
    public string? OsjdOwnerCode { get; set; }

    // ANRVN Fields
    public string? AustralianOperatorCode { get; set; }
    public string? AustralianClassNumber { get; set; }
    public string? AustralianSeriesCode { get; set; }

    // Universal Fields
    public string? UniversalRailVehicleId { get; set; }
    public string? CustomIdentifier { get; set; }
    public string? CustomIdentifierType { get; set; }
    public Guid? PrototypeId { get; set; }

    // Vision Analysis Audit Persistence
    public VisionAnalysisDto? VisionAnalysis { get; set; }
    /// <summary>
    /// Any decimal is accepted, since no range is enforced here.
    /// </summary>
    public decimal? PrototypeMatchConfidence { get; set; }
    
    // Manufacturer & Details
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Era { get; set; }
    /// <summary>
    /// Scale defaults to "HO". The non-nullable annotation is checked only at compile time, so a
    /// caller can still assign null at run time.
    /// </summary>
    public string Scale { get; set; } = "HO";

    // Physical Specs
    public decimal? LengthInches { get; set; }
    public decimal? WeightOunces { get; set; }
    public string? Color { get; set; }

    // Inventory & Condition
    public decimal? PurchasePrice { get; set; }
    public decimal? CurrentValue { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? PurchaseLocation { get; set; }
    /// <summary>
    /// These defaults apply whenever a caller leaves the fields untouched: Unknown, Good,
    /// operational, Active and not a draft.
    /// </summary>
    public IdentificationSystem IdentificationSystem { get; set; } = IdentificationSystem.Unknown;
    public ItemCondition Condition { get; set; } = ItemCondition.Good;
    public string? ConditionAssessment { get; set; }
    public bool IsOperational { get; set; } = true;
    public RollingStockStatus Status { get; set; } = RollingStockStatus.Active;
    public bool IsDraft { get; set; } = false;

    // Technical / DCC
    public bool HasDcc { get; set; }
    /// <summary>
    /// Decoder details are stored whether or not HasDcc is true; the flag and these strings are not
    /// cross-checked.
    /// </summary>
    public string? DccDecoder { get; set; }
    public string? DecoderBrand { get; set; }
    public string? DecoderModel { get; set; }
    public string? DecoderManufacturer { get; set; }
    public string? PowerType { get; set; }
    /// <summary>
    /// Nullable, so null means no address given; no range is enforced here.
    /// </summary>
    public int? DccAddress { get; set; }
    public bool HasSound { get; set; }
    public bool IsWeathered { get; set; }
    public bool IsKitBashed { get; set; }

    // Configuration
    public PostSaleAction? DefaultPostSaleAction { get; set; }

    // Technical Model Railroader Fields (Critical for 4-Layer Merge)
    public string? FrameMaterial { get; set; }
    public string? WeightDistribution { get; set; }
    public string? WheelProfile { get; set; }
    public string? ElectricalPickupType { get; set; }
    public string? BrakeSystemType { get; set; }
    public string? RoofType { get; set; }
    public string? RoofWalkwayType { get; set; }
    public string? GrabIronType { get; set; }
    public string? DynamicBrakeType { get; set; }
    public string? HeadlightType { get; set; }
    public string? MarkerLightsType { get; set; }
    /// <summary>
    /// These bool? fields have three states, so null stays distinct from an explicit false.
    /// </summary>
    public bool? DitchLights { get; set; }
    public bool? RotatingBeacon { get; set; }
    public bool? CrewFiguresIncluded { get; set; }
    public string? InteriorDetailLevel { get; set; }
    public string? InteriorLightingType { get; set; }
    public string? ControlStandType { get; set; }
    public string? PaintSchemeVariant { get; set; }
    public string? WeatheringPattern { get; set; }
    public string? DecalsApplied { get; set; }
    public string? CustomPaintwork { get; set; }

    // Packaging
    public string? CatalogNumber { get; set; }
    public string? UpcBarcode { get; set; }
    public string? BoxCondition { get; set; }
    public decimal? MsrpOriginal { get; set; }
    public string? LimitedEditionNumber { get; set; }
    public string? PackagingType { get; set; }

    // Provenance
    public string? OriginalOwner { get; set; }
    public string? PurchaseMethod { get; set; }
    public string? SellerName { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? FactoryUpgrades { get; set; }
    public string? CustomModifications { get; set; }
    public string? ReplacementParts { get; set; }

    // Freight & Capacity (FreightCar Fields)
    public int? LightWeightLbs { get; set; }
    /// <summary>
    /// Pound values are whole ints while the kilogram values below are decimals; both sets are kept
    /// as given and nothing here converts or reconciles them.
    /// </summary>
    public int? LoadLimitLbs { get; set; }
    public int? CapacityLbs { get; set; }
    public int? GrossRailLoadLbs { get; set; }
    public decimal? TareWeightKg { get; set; }
    public decimal? PayloadCapacityKg { get; set; }
    public decimal? GrossWeightKg { get; set; }
    public decimal? EavesWidthFt { get; set; }
    public decimal? EavesHeightFt { get; set; }
    public decimal? ExtremeWidthFt { get; set; }
    public decimal? ExtremeHeightFt { get; set; }
    /// <summary>
    /// Millimetre sizes are whole ints alongside the decimal foot and inch fields, so one item can
    /// carry both unit systems at once.
    /// </summary>
    public int? LengthMm { get; set; }
    public int? WidthMm { get; set; }
    public int? HeightMm { get; set; }
    public decimal? InsideLengthFt { get; set; }
    public decimal? InsideWidthFt { get; set; }
    public decimal? InsideHeightFt { get; set; }
    public int? VolumeCubicFeet { get; set; }
    /// <summary>
    /// Both volume fields hold whole numbers only, so any fractional volume has to be rounded by
    /// the caller.
    /// </summary>
    public int? VolumeCubicMeters { get; set; }
    public string? ClearancePlate { get; set; }
    public bool? ExceedsClearance { get; set; }
    public string? GaugeType { get; set; }
    public int? GaugeWidthMm { get; set; }
    public decimal? MaxAxleLoadTonnes { get; set; }
    /// <summary>
    /// A free string rather than an enum, so any text is accepted.
    /// </summary>
    public string? PreferredMeasurementSystem { get; set; }

    // Notes & Metadata
    public string? StorageLocation { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// A null list and an empty list are distinct values, and both are allowed.
    /// </summary>
    public List<string>? PhotoUrls { get; set; }
    /// <summary>
    /// Values are untyped objects, so readers have to cast them. Keys are unique within the
    /// dictionary, and whether they are case sensitive depends on the comparer its creator chose.
    /// </summary>
    public Dictionary<string, object>? CustomFields { get; set; }
}
