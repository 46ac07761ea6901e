/*
 * Carries one photo-analysis response for a piece of rail equipment and converts it into the
 * domain VisionAnalysisResult. The conversion builds a snake_case dictionary from the
 * identification and descriptive properties, with placeholder text for each null, and lets an
 * extendedData object inside RawResponse add or overwrite entries. It gathers reporting mark, road
 * name and number as extracted text and scores detected objects with the single Confidence value.
 * GenerateDescription and MapConditionToString supply the summary and condition lines, and the
 * metadata passes through token counts, cost and timing, stamped with the conversion time, one
 * image and a fixed model name.
 */
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.DTOs;

/// <summary>
/// Data transfer object for vision analysis results (infrastructure layer use)
/// </summary>
public class VisionAnalysisDto
{
    // Core Fields
    public decimal Confidence { get; set; }
    /// <summary>
    /// The conversion uses ?? for the dictionary, so only null gets a placeholder. An empty string
    /// is stored as is, but the extracted-text list and the description skip it.
    /// </summary>
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public string? ReportingMark { get; set; }
    public string? ModelType { get; set; }
    public string? Manufacturer { get; set; }
    public string? Scale { get; set; }
    public string? Era { get; set; }
    public string? AarType { get; set; }
    public string? Color { get; set; }
    public string? Condition { get; set; }
    public string? EquipmentType { get; set; }
    public string? BuildDate { get; set; }
    public string? CurrentStatus { get; set; }
    public string? Usage { get; set; }
    public string? RailroadHistory { get; set; }
    public string? MaintenanceNotes { get; set; }
    public string? PaintScheme { get; set; }
    /// <summary>
    /// Joined with ", " into visible_text; for example ["NRX", "4521"] becomes "NRX, 4521", and a
    /// null or empty list becomes "Not visible".
    /// </summary>
    public List<string>? VisibleText { get; set; }
    public string? IdentificationCertainty { get; set; }
    public string? TechnicalDetails { get; set; }
    public string? PhotoOrientation { get; set; }

    // Global Rail Identification Fields
    public string? IdentificationSystemType { get; set; }
    /// <summary>
    /// railroad_operator_name falls back to RoadName before "Not visible", so a response with only
    /// a road name still fills the operator entry.
    /// </summary>
    public string? RailroadOperatorName { get; set; }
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

    // Extended Model Identification Fields
    public string? ModelManufacturer { get; set; }
    /// <summary>
    /// era_period uses EraPeriod, then Era, then "Cannot determine from image"; Era is also stored
    /// under its own era key.
    /// </summary>
    public string? EraPeriod { get; set; }
    public string? ColorSchemeDescription { get; set; }
    public string? ConditionAssessment { get; set; }
    /// <summary>
    /// Stored as a list, not a string; when null, the conversion stores IdentifiedFeatures instead,
    /// which defaults to an empty list.
    /// </summary>
    public List<string>? SpecialFeaturesDetails { get; set; }
    /// <summary>
    /// A null value is recorded as true under is_model_train, stored as a boxed bool rather than a
    /// string.
    /// </summary>
    public bool? IsModelTrain { get; set; }

    // Technical Specifications
    public string? FrameMaterial { get; set; }
    public string? WeightDistribution { get; set; }
    public string? WheelProfile { get; set; }
    public string? ElectricalPickupType { get; set; }
    public string? BrakeSystemType { get; set; }
    public string? CouplerType { get; set; }
    public string? TruckType { get; set; }
    public string? RoofType { get; set; }
    public string? RoofWalkwayType { get; set; }
    public string? GrabIronType { get; set; }
    public string? DynamicBrakeType { get; set; }
    public string? HeadlightType { get; set; }
    public string? MarkerLightsType { get; set; }
    public bool? DitchLights { get; set; }
    public bool? RotatingBeacon { get; set; }
    public bool? CrewFiguresIncluded { get; set; }
    public string? InteriorDetailLevel { get; set; }
    public string? InteriorLightingType { get; set; }
    public string? ControlStandType { get; set; }

    // Paint & Decoration Details
    public string? PaintSchemeVariant { get; set; }
    public string? WeatheringPattern { get; set; }
    public string? DecalsApplied { get; set; }
    public string? CustomPaintwork { get; set; }

    // Collector Information
    public string? CatalogNumber { get; set; }
    public string? UpcBarcode { get; set; }
    public string? BoxCondition { get; set; }
    public decimal? MsrpOriginal { get; set; }
    public string? LimitedEditionNumber { get; set; }
    public string? PackagingType { get; set; }

    // Value & Provenance
    public decimal? CurrentMarketValue { get; set; }
    public string? MarketValueConfidence { get; set; }
    public string? ValuationNotes { get; set; }
    public string? OriginalOwner { get; set; }
    public string? PurchaseMethod { get; set; }
    public string? SellerName { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? FactoryUpgrades { get; set; }
    public string? CustomModifications { get; set; }
    public string? ReplacementParts { get; set; }

    // Weight and Capacity
    public int? LightWeightLbs { get; set; }
    public int? LoadLimitLbs { get; set; }
    public int? CapacityLbs { get; set; }
    public int? GrossRailLoadLbs { get; set; }
    public decimal? TareWeightKg { get; set; }
    public decimal? PayloadCapacityKg { get; set; }
    public decimal? GrossWeightKg { get; set; }
    public string? EavesWidth { get; set; }
    public string? EavesHeight { get; set; }
    public string? ExtremeWidth { get; set; }
    public string? ExtremeHeight { get; set; }
    public int? LengthMm { get; set; }
    public int? WidthMm { get; set; }
    public int? HeightMm { get; set; }
    public string? InsideLength { get; set; }
    public string? InsideWidth { get; set; }
    public string? InsideHeight { get; set; }
    public int? VolumeCubicFeet { get; set; }
    public decimal? VolumeCubicMeters { get; set; }
    public string? ClearancePlate { get; set; }
    public bool? ExceedsClearance { get; set; }
    public string? GaugeType { get; set; }
    public int? GaugeWidthMm { get; set; }
    public string? MeasurementSystem { get; set; }

    // Raw Response and Token Tracking
    public string? RawResponse { get; set; }
    /// <summary>
    /// Token counts and EstimatedCostUsd pass to the result metadata unchanged; TotalTokens is not
    /// derived from the other two here.
    /// </summary>
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public int? TotalTokens { get; set; }
    public decimal? EstimatedCostUsd { get; set; }
    /// <summary>
    /// Copied into the metadata; unlike the token fields it is not nullable, so an unset value
    /// reads as 0.
    /// </summary>
    public int ProcessingTimeMs { get; set; }

    // Detected features and defects
    public List<string> IdentifiedFeatures { get; set; } = new();
    /// <summary>
    /// Handed to DetectedIssues as the same list instance and read by MapConditionToString. It must
    /// stay non-null whenever Condition is set, because Any() on null throws.
    /// </summary>
    public List<string> IdentifiedDefects { get; set; } = new();

    /// <summary>
    /// Converts DTO to VisionAnalysisResult (Domain layer value object)
    /// </summary>
    public VisionAnalysisResult ToVisionAnalysisResult()
    {
        // Build the extracted data dictionary
        var extractedData = new Dictionary<string, object>();

        // Add global rail identification fields
        extractedData["identification_system_type"] = IdentificationSystemType ?? "Unknown";
        // With RailroadOperatorName null and RoadName "Northern", this entry becomes "Northern";
        // with both null it becomes "Not visible".
        extractedData["railroad_operator_name"] = RailroadOperatorName ?? RoadName ?? "Not visible";
        // Each key is written unconditionally with a fallback, so every key below is present
        // whatever the response contained.
        extractedData["european_vehicle_number"] = EuropeanVehicleNumber ?? "Not visible";
        extractedData["vehicle_keeper_marking"] = VehicleKeeperMarking ?? "Not visible";
        extractedData["country_code"] = CountryCode ?? "Not visible";
        extractedData["interoperability_code"] = InteroperabilityCode ?? "Not visible";
        extractedData["chinese_type_prefix"] = ChineseTypePrefix ?? "Not visible";
        extractedData["chinese_serial_number"] = ChineseSerialNumber ?? "Not visible";
        extractedData["chinese_type_name"] = ChineseTypeName ?? "Not visible";
        extractedData["japanese_class_code"] = JapaneseClassCode ?? "Not visible";
        extractedData["japanese_series_number"] = JapaneseSeriesNumber ?? "Not visible";
        extractedData["japanese_unit_number"] = JapaneseUnitNumber ?? "Not visible";
        extractedData["indian_zonal_code"] = IndianZonalCode ?? "Not visible";
        extractedData["indian_hindi_abbreviation"] = IndianHindiAbbreviation ?? "Not visible";
        extractedData["indian_serial_number"] = IndianSerialNumber ?? "Not visible";
        extractedData["osjd_code"] = OsjdCode ?? "Not visible";
        extractedData["australian_operator_code"] = AustralianOperatorCode ?? "Not visible";
        extractedData["australian_class_number"] = AustralianClassNumber ?? "Not visible";
        extractedData["urvis_identifier"] = UrvisIdentifier ?? "Not visible";
        extractedData["custom_identifier"] = CustomIdentifier ?? "Not visible";
        extractedData["alternate_identifiers"] = AlternateIdentifiers ?? "Not visible";

        // Core fields
        extractedData["road_name"] = RoadName ?? "Not visible";
        extractedData["road_number"] = RoadNumber ?? "Not visible";
        extractedData["reporting_mark"] = ReportingMark ?? "Not visible";
        // model_manufacturer prefers ModelManufacturer, then Manufacturer; the separate
        // manufacturer key holds Manufacturer alone, so the two entries can differ.
        extractedData["model_manufacturer"] = ModelManufacturer ?? Manufacturer ?? "Cannot determine from image";
        extractedData["model_type"] = ModelType ?? "Cannot determine from image";
        extractedData["manufacturer"] = Manufacturer ?? "Cannot determine from image";
        extractedData["scale"] = Scale ?? "Cannot determine from image";
        extractedData["era_period"] = EraPeriod ?? Era ?? "Cannot determine from image";
        extractedData["era"] = Era ?? "Cannot determine from image";
        extractedData["aar_type"] = AarType ?? "Not visible";
        extractedData["equipment_type"] = EquipmentType ?? "Not visible";
        // With only Color "red" set, both color_scheme_description and color_paint_scheme become
        // "red". PaintScheme wins over Color in both entries, and ColorSchemeDescription takes
        // precedence only in the first.
        extractedData["color_scheme_description"] = ColorSchemeDescription ?? PaintScheme ?? Color ?? "Not visible";
        extractedData["color_paint_scheme"] = PaintScheme ?? Color ?? "Not visible";
        // condition_assessment prefers ConditionAssessment over Condition. The result's own
        // ConditionAssessment comes from MapConditionToString, which reads Condition only.
        extractedData["condition_assessment"] = ConditionAssessment ?? Condition ?? "Cannot determine from image";
        extractedData["condition"] = Condition ?? "Cannot determine from image";
        extractedData["build_date"] = BuildDate ?? "Cannot determine from image";
        extractedData["current_status"] = CurrentStatus ?? "Not visible";
        extractedData["usage"] = Usage ?? "Cannot determine from image";
        extractedData["railroad_history"] = RailroadHistory ?? "Not visible";
        // Missing maintenance notes read as "No issues visible" rather than "Not visible".
        extractedData["maintenance_notes"] = MaintenanceNotes ?? "No issues visible";
        extractedData["visible_text"] = VisibleText != null && VisibleText.Any() ? string.Join(", ", VisibleText) : "Not visible";
        // A missing certainty is recorded as "Medium", not as unknown.
        extractedData["identification_certainty"] = IdentificationCertainty ?? "Medium";
        extractedData["technical_details"] = TechnicalDetails ?? "Not visible";
        extractedData["photo_orientation"] = PhotoOrientation ?? "unknown";

        // Extended fields
        extractedData["special_features_details"] = SpecialFeaturesDetails ?? IdentifiedFeatures ?? new List<string>();
        extractedData["is_model_train"] = IsModelTrain ?? true;

        // Parse RawResponse JSON for extended fields
        if (!string.IsNullOrEmpty(RawResponse))
        {
            // Any exception while parsing or reading RawResponse is swallowed, so malformed JSON
            // leaves the dictionary as built above and the conversion still returns a result.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(RawResponse);
                // Only a top-level extendedData property counts. A non-object root makes
                // TryGetProperty throw, and a non-object extendedData makes EnumerateObject throw
                // before any entry is added; the catch absorbs both.
                if (doc.RootElement.TryGetProperty("extendedData", out var extElement))
                {
                    foreach (var prop in extElement.EnumerateObject())
                    {
                        // Each property is stored as a string and overwrites any entry of the same
                        // name, including those set above. For example {"scale":"HO","length":12}
                        // replaces scale with "HO" and adds length as "12". Nested objects and
                        // arrays arrive as their JSON text, and key matching is case-sensitive.
                        extractedData[prop.Name] = prop.Value.ToString();
                    }
                }
            }
            catch
            {
                // Ignore parse errors
            }
        }

        // Build extracted text list
        var extractedText = new List<string>();
        // Fixed order of reporting mark, road name, road number; null or empty values are skipped,
        // so the list may be empty.
        if (!string.IsNullOrEmpty(ReportingMark)) extractedText.Add(ReportingMark);
        if (!string.IsNullOrEmpty(RoadName)) extractedText.Add(RoadName);
        if (!string.IsNullOrEmpty(RoadNumber)) extractedText.Add(RoadNumber);

        // Build detected objects dictionary
        var detectedObjects = new Dictionary<string, decimal>
        {
            ["model_railroad_equipment"] = Confidence
        };

        // The map always holds model_railroad_equipment; a model type adds a second key with the
        // same Confidence score.
        if (!string.IsNullOrEmpty(ModelType))
        {
            // The key is lowercased with spaces replaced by underscores, so "Box Car" becomes
            // box_car. ToLower uses the current culture, and other separators such as hyphens stay
            // as they are.
            detectedObjects[ModelType.ToLower().Replace(" ", "_")] = Confidence;
        }

        // Create VisionAnalysisResult
        return new VisionAnalysisResult
        {
            ExtractedText = extractedText,
            DetectedObjects = detectedObjects,
            ExtractedData = extractedData,
            Description = GenerateDescription(),
            ConditionAssessment = MapConditionToString(),
            DetectedIssues = IdentifiedDefects,
            Metadata = new AnalysisMetadata
            {
                ProcessingTimeMs = ProcessingTimeMs,
                ImageCount = 1,
                AnalyzedAt = DateTime.UtcNow,
                InputTokens = InputTokens,
                OutputTokens = OutputTokens,
                TotalTokens = TotalTokens,
                EstimatedCostUsd = EstimatedCostUsd,
                ModelVersion = "gemini-2.5-flash-lite"
            }
        };
    }

    /// <summary>
    /// Joins the non-empty parts with spaces in the order road name, model type, scale, reporting
    /// mark; for example "Northern", "Boxcar", "HO" and "NRX" give "Northern Boxcar in HO scale
    /// #NRX".
    /// </summary>
    private string GenerateDescription()
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(RoadName)) parts.Add(RoadName);
        if (!string.IsNullOrEmpty(ModelType)) parts.Add(ModelType);
        if (!string.IsNullOrEmpty(Scale)) parts.Add($"in {Scale} scale");
        if (!string.IsNullOrEmpty(ReportingMark)) parts.Add($"#{ReportingMark}");

        // When every part is empty, the fixed text "Model railroad equipment" is returned instead
        // of an empty string.
        return parts.Any() ? string.Join(" ", parts) : "Model railroad equipment";
    }

    /// <summary>
    /// Returns null when Condition is null or empty, so the result carries no condition line even
    /// if ConditionAssessment is set. Otherwise it pairs the normalised condition with either a
    /// no-issues note or the defect list.
    /// </summary>
    private string? MapConditionToString()
    {
        if (string.IsNullOrEmpty(Condition))
            return null;

        // Matching is case-insensitive through ToLower but not trimmed: "MINT" gives "Mint", while
        // " mint" or "like new" fall to the default "Good".
        var conditionText = Condition.ToLower() switch
        {
            "mint" => "Mint",
            "excellent" => "Excellent",
            "good" => "Good",
            "fair" => "Fair",
            "poor" => "Poor",
            _ => "Good"
        };

        // An empty defect list yields, for example, "Excellent - No issues detected".
        if (!IdentifiedDefects.Any())
            return $"{conditionText} - No issues detected";

        // Condition "fair" with defects "chipped paint" and "missing coupler" gives "Fair - Issues
        // found: chipped paint, missing coupler".
        return $"{conditionText} - Issues found: {string.Join(", ", IdentifiedDefects)}";
    }
}
