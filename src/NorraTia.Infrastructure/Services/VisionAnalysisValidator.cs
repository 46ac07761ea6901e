/*
 * Checks a vision analysis result for railway-model attributes that contradict each other. It adds
 * a readable warning for each one to a list that is returned to the caller. Some checks also clear
 * or rewrite the offending field on the caller's DTO, so the object is changed in place.
 * ValidateAndFix runs six private checks in sequence against the same DTO and one shared warnings
 * list, then logs one summary entry if anything was found.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Validates and cleans vision analysis to prevent AI confabulation.
/// </summary>
public class VisionAnalysisValidator
{
    /// <summary>
    /// Used for the single summary entry in ValidateAndFix and for the extra per-field entry when
    /// an SW7 truck type is cleared.
    /// </summary>
    private readonly ILogger<VisionAnalysisValidator> _logger;

    public VisionAnalysisValidator(ILogger<VisionAnalysisValidator> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Validate and fix inconsistencies in vision analysis.
    /// </summary>
    public List<string> ValidateAndFix(VisionAnalysisDto dto)
    {
        var warnings = new List<string>();

        // A null DTO returns an empty list without logging, so to the caller it looks the same as
        // a DTO with no inconsistencies.
        if (dto is null) return warnings;

        // SW7 locomotive truck type validation (CRITICAL)
        ValidateSW7TruckType(dto, warnings);

        // Freight car feature validation
        ValidateFreightCarFeatures(dto, warnings);

        // Locomotive feature validation
        ValidateLocomotiveFeatures(dto, warnings);

        // Scale consistency validation
        ValidateScaleConsistency(dto, warnings);

        // Equipment type consistency
        ValidateEquipmentTypeConsistency(dto, warnings);

        // Regional consistency (UK vs US)
        ValidateRegionalConsistency(dto, warnings);

        // Only one aggregated log entry is written per call, joining every warning with "; ".
        if (warnings.Count > 0)
        {
            _logger.LogWarning("Vision analysis validation found {WarningCount} inconsistencies: {Warnings}",
                warnings.Count, string.Join("; ", warnings));
        }

        return warnings;
    }

    /// <summary>
    /// Runs only when ModelType or AarType contains "SW7" in any case, for example a ModelType of
    /// "emd sw7". A null in either field counts as no match.
    /// </summary>
    private void ValidateSW7TruckType(VisionAnalysisDto dto, List<string> warnings)
    {
        // Only SW7 locomotives are checked here
        if (dto.ModelType?.Contains("SW7", StringComparison.OrdinalIgnoreCase) != true &&
            dto.AarType?.Contains("SW7", StringComparison.OrdinalIgnoreCase) != true)
            return;

        // These entries are matched as substrings against the upper-cased truck type, so they must
        // stay upper-case to ever match.
        var invalidSW7Trucks = new[] { "COMMONWEALTH", "GSC", "BETTENDORF", "ASF RIDE CONTROL",
                                        "BARBER S-2", "ANDREWS", "TALGO" };

        if (string.IsNullOrWhiteSpace(dto.TruckType))
            return;

        var truckUpper = dto.TruckType.ToUpperInvariant();

        // Check if truck type is in invalid list
        foreach (var invalid in invalidSW7Trucks)
        {
            // This is a substring test, so a truck type such as "Commonwealth cast" matches the
            // first entry.
            if (truckUpper.Contains(invalid))
            {
                warnings.Add($"SW7 locomotive has invalid truck type '{dto.TruckType}' - should be Blomberg, AAR Type B, or Flexicoil");
                // This entry is written in addition to the summary that ValidateAndFix logs later.
                _logger.LogWarning("Cleared invalid SW7 truck type: {TruckType}", dto.TruckType);
                // Clear the invalid value
                dto.TruckType = null;
                // Stopping at the first match gives at most one warning. truckUpper still holds
                // the old value, but the DTO field is now null.
                break;
            }
        }
    }

    /// <summary>
    /// Runs only when EquipmentType contains one of the six freight words in any case. For example,
    /// "Covered Hopper" passes through "Hopper". A null EquipmentType returns early.
    /// </summary>
    private void ValidateFreightCarFeatures(VisionAnalysisDto dto, List<string> warnings)
    {
        // Freight cars should not have locomotive equipment
        if (dto.EquipmentType?.Contains("Freight", StringComparison.OrdinalIgnoreCase) != true &&
            dto.EquipmentType?.Contains("Boxcar", StringComparison.OrdinalIgnoreCase) != true &&
            dto.EquipmentType?.Contains("Hopper", StringComparison.OrdinalIgnoreCase) != true &&
            dto.EquipmentType?.Contains("Gondola", StringComparison.OrdinalIgnoreCase) != true &&
            dto.EquipmentType?.Contains("Flatcar", StringComparison.OrdinalIgnoreCase) != true &&
            dto.EquipmentType?.Contains("Tank Car", StringComparison.OrdinalIgnoreCase) != true)
            return;

        // Freight car should not have dynamic brake
        if (!string.IsNullOrWhiteSpace(dto.DynamicBrakeType) &&
            !dto.DynamicBrakeType.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            // A value of "None" in any case counts as absent and is left alone. Any other
            // non-blank value is reported and cleared.
            warnings.Add($"Freight car should not have dynamic brake: {dto.DynamicBrakeType}");
            dto.DynamicBrakeType = null;
        }

        // Freight cars never have ditch lights
        if (dto.DitchLights == true)
        {
            // Only an explicit true is cleared. A false value stays as it is.
            warnings.Add("Freight car should not have ditch lights");
            dto.DitchLights = null;
        }

        // Freight cars don't have control stands
        if (!string.IsNullOrWhiteSpace(dto.ControlStandType))
        {
            // Unlike the dynamic brake check, any non-blank value is flagged here, including
            // "None".
            warnings.Add($"Freight car should not have control stand: {dto.ControlStandType}");
            dto.ControlStandType = null;
        }
    }

    /// <summary>
    /// Locomotive, DMU and EMU equipment is skipped, and everything else is checked. A null
    /// EquipmentType is not skipped: it then fails the Passenger test below, so its headlight can
    /// be cleared.
    /// </summary>
    private void ValidateLocomotiveFeatures(VisionAnalysisDto dto, List<string> warnings)
    {
        // Locomotives, DMUs, and EMUs are not checked here
        if (dto.EquipmentType?.Contains("Locomotive", StringComparison.OrdinalIgnoreCase) == true ||
            dto.EquipmentType?.Contains("DMU", StringComparison.OrdinalIgnoreCase) == true ||
            dto.EquipmentType?.Contains("EMU", StringComparison.OrdinalIgnoreCase) == true)
            return;

        // Non-locomotive equipment should not have headlights, except passenger and cab/control cars
        if (dto.EquipmentType?.Contains("Passenger", StringComparison.OrdinalIgnoreCase) != true &&
            dto.ModelType?.Contains("Cab Car", StringComparison.OrdinalIgnoreCase) != true &&
            dto.ModelType?.Contains("Control Car", StringComparison.OrdinalIgnoreCase) != true)
        {
            // Passenger equipment and models named as cab or control cars keep their headlight.
            // For anything else, a non-blank value other than "None" is reported and nulled.
            if (!string.IsNullOrWhiteSpace(dto.HeadlightType) &&
                !dto.HeadlightType.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"Non-locomotive equipment should not have headlight: {dto.HeadlightType}");
                dto.HeadlightType = null;
            }
        }
    }

    /// <summary>
    /// Only adds warnings and never changes the DTO.
    /// </summary>
    private void ValidateScaleConsistency(VisionAnalysisDto dto, List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(dto.Scale))
            return;

        var scaleUpper = dto.Scale.ToUpperInvariant();
        var isOO = scaleUpper.Contains("OO") || scaleUpper.Contains("1:76");
        // These tests are not exclusive. A scale string such as "OO/HO" sets both flags, and both
        // checks below then run.
        var isHO = scaleUpper.Contains("HO") || scaleUpper.Contains("1:87");

        // OO scale should match British reporting marks
        if (isOO)
        {
            // StartsWith without a comparison argument is case-sensitive, and the trailing space
            // is required. "UP 1983" matches, while "up 1983" and "UPS" do not.
            if (!string.IsNullOrWhiteSpace(dto.ReportingMark) &&
                (dto.ReportingMark.StartsWith("UP ") || dto.ReportingMark.StartsWith("ATSF ") ||
                 dto.ReportingMark.StartsWith("CN ") || dto.ReportingMark.StartsWith("CP ")))
            {
                warnings.Add($"OO scale (British) with North American reporting mark {dto.ReportingMark} is unusual - verify scale is correct");
            }
        }

        // HO scale should match North American reporting marks
        if (isHO)
        {
            // Reporting marks such as "Class 37" are treated as British TOPS identifiers.
            if (dto.ReportingMark?.StartsWith("Class ") == true)
            {
                warnings.Add($"HO scale with British TOPS class {dto.ReportingMark} is unusual - verify scale (might be OO)");
            }
        }
    }

    private void ValidateEquipmentTypeConsistency(VisionAnalysisDto dto, List<string> warnings)
    {
        // Both fields must be non-blank, otherwise there is nothing to compare.
        if (string.IsNullOrWhiteSpace(dto.EquipmentType) || string.IsNullOrWhiteSpace(dto.AarType))
            return;

        var typeUpper = dto.EquipmentType.ToUpperInvariant();
        var aarType = dto.AarType.ToUpperInvariant();

        // Check for locomotive type consistency
        var locomotiveCodes = new[] { "GP", "SD", "SW", "RS", "F7", "E8", "GE", "DASH" };

        // The short codes are matched as substrings of the upper-cased AAR type. For example,
        // "SD40-2" matches through "SD", and any AAR type containing "GE" also counts. The
        // equipment type must literally contain "LOCOMOTIVE" to avoid the warning.
        if (locomotiveCodes.Any(code => aarType.Contains(code)) &&
            !typeUpper.Contains("LOCOMOTIVE"))
        {
            warnings.Add($"AAR type {dto.AarType} indicates locomotive but equipment type is {dto.EquipmentType}");
        }

        // Check for freight car type consistency
        var freightCodes = new[] { "XM", "PS-1", "ACF", "USRA" };

        // Only the literal word FREIGHT is accepted here. An EquipmentType of "Boxcar" with an
        // AarType of "XM" produces this warning, even though the freight check above treats Boxcar
        // as freight. Both checks in this method are independent, so one AAR type can raise both
        // warnings.
        if (freightCodes.Any(code => aarType.Contains(code)) &&
            !typeUpper.Contains("FREIGHT"))
        {
            warnings.Add($"AAR type {dto.AarType} indicates freight car but equipment type is {dto.EquipmentType}");
        }
    }

    private void ValidateRegionalConsistency(VisionAnalysisDto dto, List<string> warnings)
    {
        // Check if UK-style identification is consistent
        var isUKStyle = dto.ReportingMark?.StartsWith("Class ") == true ||
                       dto.IdentificationSystemType?.Equals("TOPS", StringComparison.OrdinalIgnoreCase) == true;

        // Check if North American style
        var isNAStyle = !string.IsNullOrWhiteSpace(dto.ReportingMark) &&
                       (dto.ReportingMark.Contains("UP ") || dto.ReportingMark.Contains("ATSF ") ||
                        dto.ReportingMark.Contains("CN ") || dto.ReportingMark.Contains("CP "));

        // Warn if mixed (both UK and NA features present)
        if (isUKStyle && isNAStyle)
        {
            // The North American test uses Contains, not StartsWith. A mark such as "Class 08 UP
            // 1" is therefore both UK-style and NA-style and lands here.
            warnings.Add("Mixed UK and North American features detected - verify identification system");
        }

        // UK equipment should not use North American couplers
        if (isUKStyle && !string.IsNullOrWhiteSpace(dto.CouplerType))
        {
            var couplerUpper = dto.CouplerType.ToUpperInvariant();
            // Only adds a warning. The coupler value itself is kept.
            if (couplerUpper.Contains("KADEE") || couplerUpper.Contains("MCHENRY"))
            {
                warnings.Add($"UK equipment with North American coupler type {dto.CouplerType} - verify coupler");
            }
        }

        // If UK-style markers, ensure TOPS system is set
        if (isUKStyle)
        {
            // The value is rewritten only when it is explicitly "AAR". A null or any other value
            // is left unchanged.
            if (dto.IdentificationSystemType?.Equals("AAR", StringComparison.OrdinalIgnoreCase) == true)
            {
                warnings.Add("UK equipment marked as AAR system - should be TOPS");
                dto.IdentificationSystemType = "TOPS";
            }
        }
    }
}
