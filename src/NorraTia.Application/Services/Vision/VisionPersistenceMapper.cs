/*
 * Copies the results of a vision analysis onto a rolling stock entity through its setter and
 * update methods. Scalar fields such as era, colour, condition and the regional identifiers are
 * applied only when the analysis supplies a non-blank value, so an empty answer leaves what the
 * entity already holds. The grouped detail, weight and dimension updates are called on every run
 * with whatever values the analysis holds. Text measurements are converted to feet through
 * FeetInchesParser, and build dates are parsed through BuildDateParser. Free-text condition and
 * identification-system labels are mapped to enums, and the feature, defect and special-feature
 * lists are merged into one findings list that replaces the previous findings.
 */
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Vision;

public static class VisionPersistenceMapper
{
    public static void Apply(VisionAnalysisDto dto, RollingStock asset)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(asset);

        // Each fallback chain takes the first non-null field. A blank but non-null Era still wins
        // over EraPeriod and is then skipped by the whitespace check, so neither value is applied
        // in that case.
        var era = dto.Era ?? dto.EraPeriod;
        if (!string.IsNullOrWhiteSpace(era))
            asset.SetEra(era);

        var color = dto.Color ?? dto.ColorSchemeDescription ?? dto.PaintScheme;
        if (!string.IsNullOrWhiteSpace(color))
            asset.SetColor(color);

        if (!string.IsNullOrWhiteSpace(dto.AarType))
            asset.SetAarType(dto.AarType);

        // The condition text is parsed to an enum, while the assessment text is passed along as it
        // is.
        if (!string.IsNullOrWhiteSpace(dto.Condition))
            asset.UpdateCondition(ParseCondition(dto.Condition), dto.ConditionAssessment);

        // The status change is stamped with the current UTC time of this call.
        if (!string.IsNullOrWhiteSpace(dto.CurrentStatus))
            asset.SetOperationalStatus(dto.CurrentStatus, DateTime.UtcNow);

        // These grouped updates have no guard, so they run every time with the analysis values as
        // they are, nulls included.
        asset.UpdateVisionPhysicalDetails(dto.FrameMaterial, dto.WeightDistribution);
        asset.UpdateVisionMechanicalDetails(dto.WheelProfile, dto.ElectricalPickupType, dto.BrakeSystemType);
        asset.SetCouplerType(dto.CouplerType);
        asset.SetTruckType(dto.TruckType);
        asset.UpdateVisionRoofDetails(dto.RoofType, dto.RoofWalkwayType, dto.GrabIronType, dto.DynamicBrakeType);
        asset.UpdateVisionLightingDetails(dto.HeadlightType, dto.MarkerLightsType, dto.DitchLights, dto.RotatingBeacon);
        asset.UpdateVisionInteriorDetails(dto.CrewFiguresIncluded, dto.InteriorDetailLevel, dto.InteriorLightingType, dto.ControlStandType);
        asset.UpdateVisionPaintDetails(dto.PaintSchemeVariant, dto.WeatheringPattern, dto.DecalsApplied, dto.CustomPaintwork);
        asset.UpdateVisionPackagingDetails(dto.CatalogNumber, dto.UpcBarcode, dto.BoxCondition, dto.MsrpOriginal, dto.LimitedEditionNumber, dto.PackagingType);
        asset.UpdateVisionProvenanceDetails(dto.OriginalOwner, dto.PurchaseMethod, dto.SellerName, dto.InvoiceNumber);
        asset.UpdateVisionModificationDetails(dto.FactoryUpgrades, dto.CustomModifications, dto.ReplacementParts);

        asset.UpdateWeightSpecifications(
            dto.LightWeightLbs,
            dto.LoadLimitLbs,
            dto.CapacityLbs,
            dto.GrossRailLoadLbs,
            dto.TareWeightKg,
            dto.PayloadCapacityKg,
            dto.GrossWeightKg);

        // Eaves and extreme sizes arrive as text and are converted to feet, while the millimetre
        // sizes are passed through unchanged.
        asset.UpdateExternalDimensions(
            ToFeetDecimal(dto.EavesWidth),
            ToFeetDecimal(dto.EavesHeight),
            ToFeetDecimal(dto.ExtremeWidth),
            ToFeetDecimal(dto.ExtremeHeight),
            dto.LengthMm,
            dto.WidthMm,
            dto.HeightMm);

        // Cubic metres become a whole number through ToInt, so 12.5 becomes 13.
        asset.UpdateInternalDimensions(
            ToFeetDecimal(dto.InsideLength),
            ToFeetDecimal(dto.InsideWidth),
            ToFeetDecimal(dto.InsideHeight),
            dto.VolumeCubicFeet,
            ToInt(dto.VolumeCubicMeters));

        asset.UpdateLoadingGaugeAndClearance(
            dto.ClearancePlate,
            dto.ExceedsClearance,
            dto.GaugeType,
            dto.GaugeWidthMm,
            null,
            dto.MeasurementSystem);

        var buildDate = BuildDateParser.Parse(dto.BuildDate);

        asset.UpdateVisionDescriptiveDetails(
            buildDate.Date,
            buildDate.Year,
            buildDate.Raw,
            dto.Usage,
            dto.RailroadHistory,
            dto.TechnicalDetails,
            dto.IdentificationCertainty,
            dto.IsModelTrain,
            dto.MarketValueConfidence,
            dto.ValuationNotes);

        if (!string.IsNullOrWhiteSpace(dto.AlternateIdentifiers))
            asset.SetAlternateIdentifiers(dto.AlternateIdentifiers);

        if (!string.IsNullOrWhiteSpace(dto.EuropeanVehicleNumber))
            asset.SetUicIdentification(
                dto.EuropeanVehicleNumber,
                dto.VehicleKeeperMarking,
                dto.CountryCode,
                dto.InteroperabilityCode);

        // Either part alone is enough, and the missing part is passed as an empty string. The
        // Indian and Australian blocks below follow the same rule.
        if (!string.IsNullOrWhiteSpace(dto.ChineseTypePrefix) || !string.IsNullOrWhiteSpace(dto.ChineseSerialNumber))
            asset.SetChineseIdentification(dto.ChineseTypePrefix ?? string.Empty, dto.ChineseSerialNumber ?? string.Empty, dto.ChineseTypeName);

        if (!string.IsNullOrWhiteSpace(dto.JapaneseClassCode))
            asset.SetJapaneseIdentification(dto.JapaneseClassCode, dto.JapaneseSeriesNumber, dto.JapaneseUnitNumber);

        if (!string.IsNullOrWhiteSpace(dto.IndianZonalCode) || !string.IsNullOrWhiteSpace(dto.IndianSerialNumber))
            asset.SetIndianIdentification(dto.IndianZonalCode ?? string.Empty, dto.IndianSerialNumber ?? string.Empty, dto.IndianHindiAbbreviation);

        if (!string.IsNullOrWhiteSpace(dto.OsjdCode))
            asset.SetOsjdIdentification(dto.OsjdCode);

        if (!string.IsNullOrWhiteSpace(dto.AustralianOperatorCode) || !string.IsNullOrWhiteSpace(dto.AustralianClassNumber))
            asset.SetAustralianIdentification(dto.AustralianOperatorCode ?? string.Empty, dto.AustralianClassNumber ?? string.Empty);

        if (!string.IsNullOrWhiteSpace(dto.UrvisIdentifier))
            asset.SetUrvisIdentification(dto.UrvisIdentifier);

        if (!string.IsNullOrWhiteSpace(dto.CustomIdentifier))
            asset.SetCustomIdentification(dto.CustomIdentifier);

        // None means the label was blank or not recognised, and in that case the identification
        // system is not set.
        var identificationSystem = ParseIdentificationSystem(dto.IdentificationSystemType);
        if (identificationSystem != IdentificationSystem.None)
            asset.SetIdentificationSystem(identificationSystem);

        // The pattern matches only a positive value, so null, zero or a negative value leaves the
        // valuation untouched.
        if (dto.CurrentMarketValue is > 0m)
            asset.SetValuation(dto.CurrentMarketValue.Value);

        // Each finding keeps the type of the list it came from. Features are added first, then
        // defects, then special features.
        var findings = new List<(VisionFindingType Type, string Description)>();

        if (dto.IdentifiedFeatures is not null)
            findings.AddRange(dto.IdentifiedFeatures.Select(t => (VisionFindingType.Feature, t)));

        if (dto.IdentifiedDefects is not null)
            findings.AddRange(dto.IdentifiedDefects.Select(t => (VisionFindingType.Defect, t)));

        if (dto.SpecialFeaturesDetails is not null)
            findings.AddRange(dto.SpecialFeaturesDetails.Select(t => (VisionFindingType.SpecialFeature, t)));

        // This is called even when every list is null, and then the entity receives an empty list.
        asset.ReplaceVisionFindings(findings);
    }

    private static decimal? ToFeetDecimal(string? input)
    {
        var feet = FeetInchesParser.ToFeet(input);
        return feet is null ? null : (decimal)feet.Value;
    }

    private static int? ToInt(decimal? value)
    {
        // Midpoint values round away from zero, so 2.5 gives 3 and -2.5 gives -3, where the
        // default banker's rounding would give 2 and -2.
        return value is null ? null : (int)Math.Round(value.Value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Tries an enum name first, ignoring case; Enum.TryParse also accepts a numeric string.
    /// Otherwise it searches for keywords in a fixed order, so "like new" gives Mint and "good to
    /// fair" gives Good, because good is tested before fair. Text with no keyword gives Unknown.
    /// </summary>
    private static ItemCondition ParseCondition(string raw)
    {
        var trimmed = raw.Trim();
        if (Enum.TryParse<ItemCondition>(trimmed, true, out var condition))
            return condition;

        var value = trimmed.ToLowerInvariant();
        if (value.Contains("mint") || value.Contains("new")) return ItemCondition.Mint;
        if (value.Contains("excellent")) return ItemCondition.Excellent;
        if (value.Contains("good")) return ItemCondition.Good;
        if (value.Contains("fair")) return ItemCondition.Fair;
        if (value.Contains("poor")) return ItemCondition.Poor;
        if (value.Contains("parts")) return ItemCondition.ForParts;

        return ItemCondition.Unknown;
    }

    private static IdentificationSystem ParseIdentificationSystem(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return IdentificationSystem.None;

        // Enum names are tried before the lowercase aliases, and an unmatched label returns None.
        var trimmed = raw.Trim();
        if (Enum.TryParse<IdentificationSystem>(trimmed, true, out var parsed))
            return parsed;

        return trimmed.ToLowerInvariant() switch
        {
            "aar" => IdentificationSystem.AAR,
            "uic" => IdentificationSystem.UIC,
            "chinese" => IdentificationSystem.Chinese,
            "japanese" => IdentificationSystem.Japanese,
            "indian" => IdentificationSystem.Indian,
            "osjd" => IdentificationSystem.OSJD,
            "australian" => IdentificationSystem.Australian,
            "urvis" => IdentificationSystem.URVIS,
            "custom" => IdentificationSystem.Custom,
            _ => IdentificationSystem.None
        };
    }
}
