/*
 * Carries the values and rules for merging data into an existing asset, identified by
 * ExistingItemId within OrganizationId, and yields a Guid result. Every asset field is nullable
 * with no initializer, so a property the caller does not set arrives as null. FieldStrategies
 * pairs field names with a MergeStrategy. PhotosToAdd and PreserveExistingPhotos describe how
 * photos are combined.
 */
using System;
using NorraTia.Application.Common;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Implements ICommand with a Result&lt;Guid&gt; outcome, so a handler for this command returns an
/// id on success.
/// </summary>
public class MergeAssetCommand : ICommand<Result<Guid>>
{
    /// <summary>
    /// A Guid rather than Guid?, so an unset value arrives as Guid.Empty instead of null. The same
    /// holds for OrganizationId.
    /// </summary>
    public Guid ExistingItemId { get; set; } // The target asset
    public Guid OrganizationId { get; set; }

    public string? Name { get; set; }
    public string? ReportingMark { get; set; }
    public string? RoadNumber { get; set; }
    public string? RoadName { get; set; }
    /// <summary>
    /// Enum values are nullable here, so "no value" can be told apart from the enum's default
    /// member.
    /// </summary>
    public RollingStockType? Type { get; set; }
    /// <summary>
    /// IdentificationSystem sits alongside separate identifier fields for several numbering
    /// schemes. Each scheme field is independent and may be null.
    /// </summary>
    public IdentificationSystem? IdentificationSystem { get; set; }
    public string? EuropeanVehicleNumber { get; set; }
    public string? VehicleKeeperMarking { get; set; }
    public string? CountryCode { get; set; }
    public string? InteroperabilityCode { get; set; }
    public string? ChineseTypePrefix { get; set; }
    public string? ChineseSerialNumber { get; set; }
    public string? ChineseTypeName { get; set; }
    public string? JapaneseClassCode { get; set; }
    public string? JapaneseSeriesNumber { get; set; }
    public string? JapaneseUnitNumber { get; set; }
    public string? IndianZonalCode { get; set; }
    public string? IndianHindiAbbreviation { get; set; }
    public string? IndianSerialNumber { get; set; }
    public string? OsjdCode { get; set; }
    public string? AustralianOperatorCode { get; set; }
    public string? AustralianClassNumber { get; set; }
    public string? UrvisIdentifier { get; set; }
    public string? CustomIdentifier { get; set; }
    public string? AlternateIdentifiers { get; set; }
    public Guid? PrototypeId { get; set; }
    /// <summary>
    /// Nothing in this class limits the range of PrototypeMatchConfidence; the decimal is carried
    /// as supplied.
    /// </summary>
    public decimal? PrototypeMatchConfidence { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? ManufacturerSku { get; set; }
    public int? YearManufactured { get; set; }
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public decimal? Weight { get; set; }
    public string? Color { get; set; }
    public string? ColorFamily { get; set; }
    public string? WheelArrangement { get; set; }
    public string? MinimumRadius { get; set; }
    public string? AarType { get; set; }
    public string? SubType { get; set; }
    public string? Era { get; set; }
    public string? Class { get; set; }
    public string? CouplerType { get; set; }
    public string? TruckType { get; set; }
    public string? TruckManufacturer { get; set; }
    public string? WheelManufacturer { get; set; }
    public decimal? WheelDiameter { get; set; }
    public int? NumberOfAxles { get; set; }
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
    /// The bool? flags have three states, true, false and null, so an unset flag is not the same as
    /// false.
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
    public string? CatalogNumber { get; set; }
    public string? UpcBarcode { get; set; }
    public string? BoxCondition { get; set; }
    public decimal? MsrpOriginal { get; set; }
    public string? LimitedEditionNumber { get; set; }
    public string? PackagingType { get; set; }
    public string? OriginalOwner { get; set; }
    public string? PurchaseMethod { get; set; }
    public string? SellerName { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? FactoryUpgrades { get; set; }
    public string? CustomModifications { get; set; }
    public string? ReplacementParts { get; set; }
    public bool? IsWeathered { get; set; }
    public bool? HasSound { get; set; }
    public bool? HasDcc { get; set; }
    public string? DccAddress { get; set; }
    public string? PowerType { get; set; }
    public int? PullingCapacityLevel { get; set; }
    public int? PullingCapacity2Percent { get; set; }
    public int? PullingCapacity4Percent { get; set; }
    public int? TopSpeedScaleMph { get; set; }
    public string? DecoderBrand { get; set; }
    public string? DecoderModel { get; set; }
    public string? DecoderManufacturer { get; set; }
    public string? JmriId { get; set; }
    public string? JmriRosterGroup { get; set; }
    public string? ITrainId { get; set; }
    public string? ITrainXmlData { get; set; }
    /// <summary>
    /// Condition uses the ItemCondition enum, while statuses such as DisplayStatus and
    /// ServiceStatus are plain strings.
    /// </summary>
    public ItemCondition? Condition { get; set; }
    public decimal? PurchasePrice { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? PurchaseFrom { get; set; }
    public decimal? CurrentValue { get; set; }
    public decimal? InsuranceValue { get; set; }
    public DateTime? AppraisalDate { get; set; }
    public string? InsuranceNotes { get; set; }
    public Guid? LocationId { get; set; }
    public string? StorageLocation { get; set; }
    public string? DisplayStatus { get; set; }
    public string? ServiceStatus { get; set; }
    public string? ConsistName { get; set; }
    /// <summary>
    /// A null dictionary and an empty dictionary are different values. The object values can hold
    /// any type.
    /// </summary>
    public Dictionary<string, object>? CustomFields { get; set; }
    public string? Notes { get; set; }
    public string? PublicDescription { get; set; }
    /// <summary>
    /// A null Tags list is distinct from an empty list; both can reach the handler.
    /// </summary>
    public List<string>? Tags { get; set; }
    /// <summary>
    /// Unlike HasSound and HasDcc, HasOriginalBox is a string rather than a bool?, so it carries
    /// text.
    /// </summary>
    public string? HasOriginalBox { get; set; }
    public string? MissingParts { get; set; }
    public string? Modifications { get; set; }
    public string? ProductLine { get; set; }
    public Guid? PrimaryPhotoId { get; set; }

    // Field Strategies
    public Dictionary<string, MergeStrategy> FieldStrategies { get; set; } = new();

    // Photos to add to the asset
    public List<Guid> PhotosToAdd { get; set; } = new();

    // Whether to preserve existing photos
    public bool PreserveExistingPhotos { get; set; } = true;
}
