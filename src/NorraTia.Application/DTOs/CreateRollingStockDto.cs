/*
 * Collects the input of a rolling stock creation form, including photos held as Blazor browser
 * file handles. The DataAnnotations attributes take effect only when a validator such as Blazor's
 * DataAnnotationsValidator or Validator.TryValidateObject reads them. Every identifier, purchase
 * and decoder field without an attribute is optional and unchecked here.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components.Forms;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs;

/// <summary>
/// DTO for creating new rolling stock with photo upload support
/// </summary>
public class CreateRollingStockDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// Required rejects null, empty and whitespace-only text, while StringLength caps only the
    /// maximum, so a 20-character road number passes and 21 characters fail.
    /// </summary>
    [Required(ErrorMessage = "Road number is required")]
    [StringLength(20, ErrorMessage = "Road number must be 20 characters or less")]
    public string RoadNumber { get; set; } = string.Empty;

    [Required(ErrorMessage = "Reporting mark is required")]
    [StringLength(10, ErrorMessage = "Reporting mark must be 10 characters or less")]
    public string ReportingMark { get; set; } = string.Empty;

    public string? RoadName { get; set; }
    public string? ModelName { get; set; }
    public string? ModelNumber { get; set; }
    public string? Manufacturer { get; set; }

    [Required(ErrorMessage = "Type is required")]
    public RollingStockType Type { get; set; }

    /// <summary>
    /// Starts at GOOD, so a form that never sets the condition still submits one.
    /// </summary>
    public ItemCondition Condition { get; set; } = ItemCondition.GOOD;

    [Required(ErrorMessage = "Scale is required")]
    public string Scale { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a vehicle can be saved with no identification system chosen. The
    /// region-specific identifier strings below carry no validation attributes.
    /// </summary>
    public IdentificationSystem? IdentificationSystem { get; set; }
    public string? EuropeanVehicleNumber { get; set; }
    public string? VehicleKeeperMarking { get; set; }
    public string? CountryCode { get; set; }
    public string? ChineseTypePrefix { get; set; }
    public string? ChineseSerialNumber { get; set; }
    public string? ChineseTypeName { get; set; }
    public string? JapaneseClassCode { get; set; }
    public string? JapaneseSeriesNumber { get; set; }
    public string? JapaneseUnitNumber { get; set; }
    public string? IndianZonalCode { get; set; }
    public string? IndianSerialNumber { get; set; }
    public string? OsjdCode { get; set; }
    public string? AustralianOperatorCode { get; set; }
    public string? AustralianClassNumber { get; set; }
    public string? UrvisIdentifier { get; set; }
    public string? CustomIdentifier { get; set; }

    public DateTime? PurchaseDate { get; set; }
    public decimal? PurchasePrice { get; set; }
    public string? PurchaseSource { get; set; }
    public string? CurrentLocation { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }

    public string? DccAddress { get; set; }
    public string? DecoderManufacturer { get; set; }
    public string? DecoderModel { get; set; }
    /// <summary>
    /// New items default to no sound and to operational unless the form changes them.
    /// </summary>
    public bool IsSoundEquipped { get; set; } = false;
    public bool IsOperational { get; set; } = true;

    /// <summary>
    /// IBrowserFile comes from the Blazor forms library, so photos arrive as file handles rather
    /// than bytes. The list starts empty, never null.
    /// </summary>
    public List<IBrowserFile> Photos { get; set; } = new();
}
