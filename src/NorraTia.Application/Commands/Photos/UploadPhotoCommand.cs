using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using AutoMapper;
using FluentValidation;
using NorraTia.Application.Services;

namespace NorraTia.Application.Commands.Photos;

// ===== COMMAND =====

/// <summary>
/// Command to upload a photo with all necessary metadata
/// </summary>
public class UploadPhotoCommand : ICommand<UploadPhotoResult>
{
    /// <summary>
    /// Defaults to an empty string, so this is never null even when the caller leaves it unset.
    /// </summary>
    public string EntityType { get; set; } = string.Empty;  // 'RailVehicle', 'InventoryItem'
    public Guid EntityId { get; set; }
    public PhotoPosition Position { get; set; }
    /// <summary>
    /// Stays 0 unless the caller supplies an order.
    /// </summary>
    public int DisplayOrder { get; set; } = 0;
    public string? Caption { get; set; }
    
    // Multi-taxonomy classification
    public string? SubjectCategory { get; set; }  // 'Rolling Stock', 'Track', 'Signage'
    public string? SubjectSubtype { get; set; }   // 'Coal', 'Flatcar', 'FRA Form 6180.39-A'
    public string? Purpose { get; set; }          // 'Documentation', 'Enforcement Evidence'
    public string? ManufacturerOriginal { get; set; }   // 'General Motors EMD'
    public string? ManufacturerCanonical { get; set; }  // 'GM-EMD'
    public string? ConditionGrade { get; set; }    // 'Good', 'Fair', 'Poor', 'Damaged'
    
    // Global Identification - Regional Systems
    public IdentificationSystem? IdentificationSystem { get; set; }
    
    // European (UIC-714)
    public string? EuropeanVehicleNumber { get; set; }  // 12-digit UIC ID
    public string? VehicleKeeperMarking { get; set; }   // 2-4 letters
    public string? CountryCode { get; set; }            // ISO 3166-1
    
    // Chinese (GB 24910-2010)
    public string? ChineseTypePrefix { get; set; }
    public string? ChineseSerialNumber { get; set; }
    public string? ChineseTypeName { get; set; }
    
    // Japanese (JIS E 6101)
    public string? JapaneseClassCode { get; set; }      // 'EF66', 'DD51'
    public string? JapaneseSeriesNumber { get; set; }   // '2000'
    public string? JapaneseUnitNumber { get; set; }     // '1'
    
    // Indian (UIC-Indian)
    public string? IndianZonalCode { get; set; }        // 'EL', 'EG', 'EC'
    public string? IndianSerialNumber { get; set; }     // '36'
    public string? IndianClassCode { get; set; }        // 'WAG-7'
    
    // Former Soviet (OSJD)
    public string? OsjdCode { get; set; }               // '2 90 71 34 505-8'
    
    // Australian
    public string? AustralianOperatorCode { get; set; }
    public string? AustralianClassNumber { get; set; }
    
    // Universal
    public string? UniversalRailVehicleId { get; set; }
    public string? CustomIdentifier { get; set; }
    
    // File upload data
    public byte[] FileData { get; set; } = Array.Empty<byte>();
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// Uploads that don't say where they came from are treated as coming from the web.
    /// </summary>
    public PhotoUploadSource UploadSource { get; set; } = PhotoUploadSource.Web;
}

// ===== RESULT =====

/// <summary>
/// Result of photo upload operation
/// </summary>
public class UploadPhotoResult
{
    /// <summary>
    /// These are independent settable properties, and nothing in this class ties Success to
    /// QuotaExceeded, ErrorMessage or Photo.
    /// </summary>
    public bool Success { get; set; }
    public Guid PhotoId { get; set; }
    /// <summary>
    /// Fully qualified because the DTO namespace is not imported in this file.
    /// </summary>
    public Application.DTOs.Photos.PhotoDto? Photo { get; set; }
    public string? ErrorMessage { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}
