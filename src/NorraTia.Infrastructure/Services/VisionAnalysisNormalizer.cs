/*
 * Cleans up a vision-analysis result in place, so that placeholder answers, stray whitespace and
 * misplaced values do not reach later code. Normalize runs five steps in a fixed order: split a
 * combined reporting mark into mark and road number, replace sentinel phrases such as "Unknown"
 * with null, collapse whitespace and edge punctuation in the core text fields, move locomotive
 * model designations out of AarType into ModelType, then filter and deduplicate the string lists.
 * Each step reads what the earlier ones left, so reordering them changes results. All mutable
 * state lives in the DTO passed in; the class holds only the sentinel set.
 */
using System.Text.RegularExpressions;
using NorraTia.Application.DTOs;

namespace NorraTia.Infrastructure.Services;

public static class VisionAnalysisNormalizer
{
    /// <summary>
    /// Matched case-insensitively and only against a whole trimmed value: "unknown" is removed,
    /// "Unknown road" is kept.
    /// </summary>
    private static readonly HashSet<string> SentinelValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "Not visible", "Cannot determine", "Cannot determine from image",
        "Not visible in image", "Unknown", "N/A", "NA", "None",
        "Not provided", "Not applicable", "Not found", "Unable to determine",
        "Unclear", "Unreadable", "Cannot read", "Too blurry", "Not shown", "Not available"
    };

    public static void Normalize(VisionAnalysisDto? dto)
    {
        // A null DTO is ignored; nothing is thrown.
        if (dto is null) return;

        // Runs on the raw mark before sentinel filtering: a mark like "Unknown" matches none of
        // the patterns, stays as it is, and is nulled by the next step.
        SplitReportingMark(dto);
        FilterSentinelValues(dto);
        CleanTextFields(dto);
        NormalizeAarType(dto);
        NormalizeLists(dto);
    }

    private static void SplitReportingMark(VisionAnalysisDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.ReportingMark)) return;

        var combined = dto.ReportingMark.Trim();

        // Pattern 1: "LETTERS DIGITS" (e.g. "SJ 55473", "NP 1234", "PRY 2264", "DLE 500")
        var letterDigitMatch = Regex.Match(combined, @"^([A-Z]{2,4})\s+(\d+)$", RegexOptions.IgnoreCase);
        if (letterDigitMatch.Success)
        {
            var prefix = letterDigitMatch.Groups[1].Value.ToUpperInvariant();
            var number = letterDigitMatch.Groups[2].Value;
            // An existing road number wins, even one holding a sentinel such as "Unknown": it
            // counts as filled here and is nulled only later by FilterSentinelValues.
            if (string.IsNullOrWhiteSpace(dto.RoadNumber))
                dto.RoadNumber = number;
            dto.ReportingMark = $"{prefix} {number}";
            return;
        }

        // Pattern 2: "Class number number" (e.g. "Class 3 1169")
        var classMatch = Regex.Match(combined, @"^Class\s+(\d+)\s+(\d+)$", RegexOptions.IgnoreCase);
        if (classMatch.Success)
        {
            var classPrefix = classMatch.Groups[1].Value;
            var number = classMatch.Groups[2].Value;
            if (string.IsNullOrWhiteSpace(dto.RoadNumber))
                dto.RoadNumber = number;
            dto.ReportingMark = $"Class {classPrefix} {number}";
            return;
        }

        // Pattern 3: Letters + space + numbers with hyphens (e.g. "PRY 1234-56")
        var complexMatch = Regex.Match(combined, @"^([A-Z]{2,6})\s+([\d\s\-]+)$", RegexOptions.IgnoreCase);
        if (complexMatch.Success)
        {
            var prefix = complexMatch.Groups[1].Value.ToUpperInvariant();
            var number = complexMatch.Groups[2].Value.Trim();
            if (string.IsNullOrWhiteSpace(dto.RoadNumber))
                dto.RoadNumber = number;
            dto.ReportingMark = $"{prefix} {number}";
            return;
        }

        // Pattern 4: Pure numbers (e.g. "12345")
        if (Regex.Match(combined, @"^\d+$").Success)
        {
            if (string.IsNullOrWhiteSpace(dto.RoadNumber))
                dto.RoadNumber = combined;
            dto.ReportingMark = null;
            return;
        }
    }

    private static void FilterSentinelValues(VisionAnalysisDto dto)
    {
        // Each field is trimmed, and blank or sentinel values become null; the field list is
        // explicit, so a new DTO property is not filtered unless it is added here.
        dto.RoadName = FilterSentinel(dto.RoadName);
        dto.RoadNumber = FilterSentinel(dto.RoadNumber);
        dto.ReportingMark = FilterSentinel(dto.ReportingMark);
        dto.ModelType = FilterSentinel(dto.ModelType);
        dto.Manufacturer = FilterSentinel(dto.Manufacturer);
        dto.Scale = FilterSentinel(dto.Scale);
        dto.Era = FilterSentinel(dto.Era);
        dto.AarType = FilterSentinel(dto.AarType);
        dto.Color = FilterSentinel(dto.Color);
        dto.Condition = FilterSentinel(dto.Condition);
        dto.EquipmentType = FilterSentinel(dto.EquipmentType);
        dto.BuildDate = FilterSentinel(dto.BuildDate);
        dto.CurrentStatus = FilterSentinel(dto.CurrentStatus);
        dto.Usage = FilterSentinel(dto.Usage);
        dto.RailroadHistory = FilterSentinel(dto.RailroadHistory);
        dto.MaintenanceNotes = FilterSentinel(dto.MaintenanceNotes);
        dto.PaintScheme = FilterSentinel(dto.PaintScheme);
        dto.IdentificationCertainty = FilterSentinel(dto.IdentificationCertainty);
        dto.TechnicalDetails = FilterSentinel(dto.TechnicalDetails);
        dto.PhotoOrientation = FilterSentinel(dto.PhotoOrientation);
        dto.IdentificationSystemType = FilterSentinel(dto.IdentificationSystemType);
        dto.RailroadOperatorName = FilterSentinel(dto.RailroadOperatorName);
        dto.ModelManufacturer = FilterSentinel(dto.ModelManufacturer);
        dto.EraPeriod = FilterSentinel(dto.EraPeriod);
        dto.ColorSchemeDescription = FilterSentinel(dto.ColorSchemeDescription);
        dto.ConditionAssessment = FilterSentinel(dto.ConditionAssessment);
        dto.FrameMaterial = FilterSentinel(dto.FrameMaterial);
        dto.WeightDistribution = FilterSentinel(dto.WeightDistribution);
        dto.WheelProfile = FilterSentinel(dto.WheelProfile);
        dto.ElectricalPickupType = FilterSentinel(dto.ElectricalPickupType);
        dto.BrakeSystemType = FilterSentinel(dto.BrakeSystemType);
        dto.CouplerType = FilterSentinel(dto.CouplerType);
        dto.TruckType = FilterSentinel(dto.TruckType);
        dto.RoofType = FilterSentinel(dto.RoofType);
        dto.RoofWalkwayType = FilterSentinel(dto.RoofWalkwayType);
        dto.GrabIronType = FilterSentinel(dto.GrabIronType);
        dto.DynamicBrakeType = FilterSentinel(dto.DynamicBrakeType);
        dto.HeadlightType = FilterSentinel(dto.HeadlightType);
        dto.MarkerLightsType = FilterSentinel(dto.MarkerLightsType);
        dto.InteriorDetailLevel = FilterSentinel(dto.InteriorDetailLevel);
        dto.InteriorLightingType = FilterSentinel(dto.InteriorLightingType);
        dto.ControlStandType = FilterSentinel(dto.ControlStandType);
        dto.PaintSchemeVariant = FilterSentinel(dto.PaintSchemeVariant);
        dto.WeatheringPattern = FilterSentinel(dto.WeatheringPattern);
        dto.DecalsApplied = FilterSentinel(dto.DecalsApplied);
        dto.CustomPaintwork = FilterSentinel(dto.CustomPaintwork);
        dto.CatalogNumber = FilterSentinel(dto.CatalogNumber);
        dto.UpcBarcode = FilterSentinel(dto.UpcBarcode);
        dto.BoxCondition = FilterSentinel(dto.BoxCondition);
        dto.LimitedEditionNumber = FilterSentinel(dto.LimitedEditionNumber);
        dto.PackagingType = FilterSentinel(dto.PackagingType);
        dto.OriginalOwner = FilterSentinel(dto.OriginalOwner);
        dto.PurchaseMethod = FilterSentinel(dto.PurchaseMethod);
        dto.SellerName = FilterSentinel(dto.SellerName);
        dto.InvoiceNumber = FilterSentinel(dto.InvoiceNumber);
        dto.FactoryUpgrades = FilterSentinel(dto.FactoryUpgrades);
        dto.CustomModifications = FilterSentinel(dto.CustomModifications);
        dto.ReplacementParts = FilterSentinel(dto.ReplacementParts);
    }

    private static void CleanTextFields(VisionAnalysisDto dto)
    {
        // Only these twelve core fields get whitespace collapsing and edge punctuation trimming;
        // the other fields were only trimmed by the sentinel step, and fields already nulled stay
        // null.
        dto.RoadName = CleanText(dto.RoadName);
        dto.RoadNumber = CleanText(dto.RoadNumber);
        dto.ReportingMark = CleanText(dto.ReportingMark);
        dto.ModelType = CleanText(dto.ModelType);
        dto.Manufacturer = CleanText(dto.Manufacturer);
        dto.Scale = CleanText(dto.Scale);
        dto.Era = CleanText(dto.Era);
        dto.AarType = CleanText(dto.AarType);
        dto.Color = CleanText(dto.Color);
        dto.Condition = CleanText(dto.Condition);
        dto.EquipmentType = CleanText(dto.EquipmentType);
        dto.BuildDate = CleanText(dto.BuildDate);
    }

    private static void NormalizeAarType(VisionAnalysisDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.AarType)) return;

        var aarType = dto.AarType.Trim();
        // Only values that look like a locomotive model number go further; a freight car type such
        // as "XM" matches none of the patterns and stays in AarType.
        if (!LooksLikeLocomotiveModelDesignation(aarType)) return;

        // string.Join turns null parts into empty text, so a missing EquipmentType or ModelType
        // does not break the context string.
        var context = string.Join(" ", dto.EquipmentType, dto.ModelType, aarType);
        if (!context.Contains("locomotive", StringComparison.OrdinalIgnoreCase) &&
            !context.Contains("engine", StringComparison.OrdinalIgnoreCase) &&
            !LooksLikeLocomotiveModelDesignation(context))
        {
            return;
        }

        // Example: AarType "SD40-2" with no ModelType leaves ModelType "SD40-2" and AarType null;
        // if ModelType was already set, the designation is dropped rather than merged.
        if (string.IsNullOrWhiteSpace(dto.ModelType))
            dto.ModelType = aarType;

        dto.AarType = null;
    }

    private static bool LooksLikeLocomotiveModelDesignation(string value)
    {
        // Word boundaries let a designation sit inside longer text, such as "EMD GP9 locomotive",
        // and the optional space or hyphen after the letters also accepts "GP 9" and "GP-9".
        return Regex.IsMatch(
            value,
            @"\b(GP\s?-?\d+|SD\s?-?\d+|RS\s?-?\d+|RSC\s?-?\d+|F\s?-?\d+[A-Z]?|E\s?-?\d+[A-Z]?|PA\s?-?\d+|FA\s?-?\d+|SW\s?-?\d+|NW\s?-?\d+|MP\s?-?\d+|U\d{2}|B\d{2}-\d|C\d{2}-\d|DASH\s?\d|AC\d{4}|ES\d{2}|ET\d{2})\b",
            RegexOptions.IgnoreCase);
    }

    private static void NormalizeLists(VisionAnalysisDto dto)
    {
        // Each list is trimmed, stripped of blanks and sentinels, and deduplicated
        // case-insensitively, keeping the first spelling seen and the original order.
        if (dto.VisibleText is not null)
        {
            dto.VisibleText = dto.VisibleText
                .Where(x => !string.IsNullOrWhiteSpace(x) && !SentinelValues.Contains(x.Trim()))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // These two lists become null when nothing survives the filter.
            if (dto.VisibleText.Count == 0) dto.VisibleText = null;
        }

        if (dto.SpecialFeaturesDetails is not null)
        {
            dto.SpecialFeaturesDetails = dto.SpecialFeaturesDetails
                .Where(x => !string.IsNullOrWhiteSpace(x) && !SentinelValues.Contains(x.Trim()))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (dto.SpecialFeaturesDetails.Count == 0) dto.SpecialFeaturesDetails = null;
        }

        // Unlike the two lists above, these stay as empty lists when every entry is removed, and a
        // list that is already empty is left untouched.
        if (dto.IdentifiedFeatures is not null && dto.IdentifiedFeatures.Count > 0)
        {
            dto.IdentifiedFeatures = dto.IdentifiedFeatures
                .Where(x => !string.IsNullOrWhiteSpace(x) && !SentinelValues.Contains(x.Trim()))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        if (dto.IdentifiedDefects is not null && dto.IdentifiedDefects.Count > 0)
        {
            dto.IdentifiedDefects = dto.IdentifiedDefects
                .Where(x => !string.IsNullOrWhiteSpace(x) && !SentinelValues.Contains(x.Trim()))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    internal static string? FilterSentinel(string? value)
    {
        // Blank input and sentinels both map to null; any other value comes back trimmed.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return SentinelValues.Contains(trimmed) ? null : trimmed;
    }

    internal static string? CleanText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var cleaned = value.Trim();
        // Example: "  Union   Pacific.  " trims to "Union   Pacific.", collapses to "Union
        // Pacific." and then loses the trailing period; only edge punctuation is cut, so "U.P."
        // becomes "U.P".
        cleaned = Regex.Replace(cleaned, @"\s+", " ");
        cleaned = cleaned.Trim('.', ',', ';', ':');
        // Input made only of punctuation, such as "...", ends up empty and returns null.
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }
}
