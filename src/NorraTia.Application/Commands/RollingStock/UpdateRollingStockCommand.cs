/*
 * Carries the input for updating one rolling stock item identified by Id. Apart from Id and
 * IsDetectable, every property is nullable, so any field the caller leaves unset stays null. The
 * properties are grouped into model and physical details, DCC and decoder data, purchase and
 * location, per-country vehicle identification, QR identifiers, and contact types with sensor
 * distances for each end.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using NorraTia.Application.Interfaces;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;

namespace NorraTia.Application.Commands.RollingStock;

public class UpdateRollingStockCommand : ICommand<Result<RollingStockDto>>
{
    /// <summary>
    /// Id is a non-nullable Guid, so an unset value arrives as Guid.Empty rather than null.
    /// </summary>
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? ReportingMark { get; set; }
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public RollingStockType? Type { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? ModelName { get; set; }
    public string? ManufacturerSku { get; set; }
    public int? YearManufactured { get; set; }
    /// <summary>
    /// Length, Width, Height and Weight are nullable decimals with no range checks here, so zero or
    /// negative values are accepted by this type.
    /// </summary>
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public decimal? Weight { get; set; }
    public string? Color { get; set; }
    public string? AarType { get; set; }
    public string? SubType { get; set; }
    public int? CategoryId { get; set; }
    public int? SubTypeId { get; set; }

    public string? Era { get; set; }
    public string? Class { get; set; }
    public string? CouplerType { get; set; }
    public string? TruckType { get; set; }
    public bool? HasSound { get; set; }
    public bool? HasDcc { get; set; }
    public string? DccAddress { get; set; }
    public ItemCondition? Condition { get; set; }
    /// <summary>
    /// PurchasePrice likewise accepts any decimal, including zero or negative, and nothing in this
    /// class relates it to PurchaseDate.
    /// </summary>
    public decimal? PurchasePrice { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? PurchaseFrom { get; set; }
    public string? PurchaseSource { get; set; }
    public Guid? LocationId { get; set; }
    public string? StorageLocation { get; set; }
    public string? CurrentLocation { get; set; }
    public string? Notes { get; set; }
    public string? Description { get; set; }
    public bool? IsOperational { get; set; }
    public RollingStockStatus? Status { get; set; }
    public bool? IsDraft { get; set; }
    /// <summary>
    /// A null list and an empty list are distinct values, and a caller can send either.
    /// </summary>
    public List<string>? Tags { get; set; }
    /// <summary>
    /// Values are typed as object, so each entry can hold any type, and nothing in this class
    /// restricts them.
    /// </summary>
    public Dictionary<string, object>? CustomFields { get; set; }
    public bool? IsWeathered { get; set; }
    public bool? IsKitBashed { get; set; }
    public PostSaleAction? DefaultPostSaleAction { get; set; }
    public string? DecoderManufacturer { get; set; }
    public string? DecoderModel { get; set; }
    public string? DecoderBrand { get; set; }
    public string? PowerType { get; set; }
    public bool? IsSoundEquipped { get; set; }

    // ── Identificare vehicul ──

    public IdentificationSystem? IdentificationSystem { get; set; }
    public bool? IsPrivateOwner { get; set; }

    // EVN
    public string? EuropeanVehicleNumber { get; set; }
    // Proprietar
    public string? VehicleKeeperMarking { get; set; }
    // Țara
    public string? CountryCode { get; set; }
    // Compatibilitate
    public string? InteroperabilityCode { get; set; }
    // CN
    public string? ChineseTypePrefix { get; set; }
    public string? ChineseSerialNumber { get; set; }
    public string? ChineseTypeName { get; set; }
    // JP
    public string? JapaneseClassCode { get; set; }
    public string? JapaneseSeriesNumber { get; set; }
    public string? JapaneseUnitNumber { get; set; }
    // IN
    public string? IndianZonalCode { get; set; }
    public string? IndianHindiAbbreviation { get; set; }
    public string? IndianSerialNumber { get; set; }
    // OSJD
    public string? OsjdCode { get; set; }
    // AU
    public string? AustralianOperatorCode { get; set; }
    public string? AustralianClassNumber { get; set; }

    public string? CatalogNumber { get; set; }

    /// <summary>
    /// Unlike most members, this is a non-nullable bool defaulting to true. A caller that omits it
    /// cannot be told apart from one that sends true.
    /// </summary>
    public bool IsDetectable { get; set; } = true;

    // ── Cod QR ────────────────────────────────
    public string? UrvisIdentifier { get; set; }
    public string? CustomIdentifier { get; set; }
    /// <summary>
    /// IsPublicQr is nullable, so it can be true, false or left unset as null.
    /// </summary>
    public bool? IsPublicQr { get; set; }

    // ── Contact wires + sensor positions ──────────────────────────────────
    public string? ContactTypeEndA { get; set; }
    public string? ContactTypeEndB { get; set; }
    public decimal? DistFromEndA { get; set; }
    public decimal? DistFromEndB { get; set; }
}
