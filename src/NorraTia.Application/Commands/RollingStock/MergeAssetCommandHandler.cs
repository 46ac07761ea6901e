/*
 * Merges extracted field values from a command into one stored rolling-stock item, then saves
 * once. HandleAsync loads the item scoped to the command's organization, runs a fixed sequence of
 * group merge methods on the tracked entity, re-links photos, stamps UpdatedAt and calls
 * SaveChangesAsync. Every field decision goes through ShouldMergeField, which looks up the field's
 * strategy by name in FieldStrategies; a field without an entry is left untouched. Related fields
 * are written through one entity method per group, called only when at least one of its fields
 * passes. Any exception is turned into a failed Result rather than rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Handler for merging AI-extracted data into existing items
/// Implements comprehensive field-level merging with multiple strategies
/// </summary>
public class MergeAssetCommandHandler : ICommandHandler<MergeAssetCommand, Result<Guid>>
{
    /// <summary>
    /// Used for every read and for the single save; each query also filters on
    /// command.OrganizationId, so items and photos of another organization are treated as not
    /// found.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Read only when photos are soft-deleted, to record UserId as a string in DeletedBy.
    /// </summary>
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<MergeAssetCommandHandler> _logger;

    public MergeAssetCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ILogger<MergeAssetCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Returns the item's Id on success. The lookup requires a matching Id, a matching
    /// OrganizationId and DeletedAt null. A missing item, an item of another organization and a
    /// soft-deleted item therefore all give the same failure. Field merges run before the photo
    /// step, and SaveChangesAsync is the last call inside the try.
    /// </summary>
    public async Task<Result<Guid>> HandleAsync(MergeAssetCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get existing item with organization isolation
            var existing = await _context.RollingStocks
                .Include(r => r.Organization)
                .FirstOrDefaultAsync(
                    r => r.Id == command.ExistingItemId && 
                         r.OrganizationId == command.OrganizationId &&
                         r.DeletedAt == null,
                    cancellationToken);

            // The warning logs both IDs, but the caller's failure text does not say which of the
            // three lookup conditions failed.
            if (existing == null)
            {
                _logger.LogWarning("Merge failed: Item {ItemId} not found for organization {OrgId}",
                    command.ExistingItemId, command.OrganizationId);
                return Result<Guid>.Failure("Item not found or access denied");
            }

            _logger.LogInformation("Merging AI data into item {ItemId} for organization {OrgId}",
                command.ExistingItemId, command.OrganizationId);

            // Apply field-level merges based on configured strategies
            ApplyCoreMerges(existing, command);
            // The merge steps only change tracked entities; nothing is written until
            // SaveChangesAsync below, so a failure in any step saves nothing.
            ApplyGlobalIdentificationMerges(existing, command);
            ApplyPrototypeMerges(existing, command);
            ApplyTechnicalSpecMerges(existing, command);
            ApplyPhysicalCharacteristicMerges(existing, command);
            ApplyClassificationMerges(existing, command);
            ApplyOperationalDetailMerges(existing, command);
            ApplyVisionEnhancementMerges(existing, command);
            ApplyConditionAndValueMerges(existing, command);
            ApplyStorageMerges(existing, command);
            ApplyCustomFieldMerges(existing, command);

            // Merge photos if requested
            await MergePhotosAsync(existing, command, cancellationToken);

            // Update timestamp
            existing.UpdatedAt = DateTime.UtcNow;

            // Save changes
            await _context.SaveChangesAsync(cancellationToken);

            // FieldCount is the number of strategies supplied, not the number of fields that
            // actually changed.
            _logger.LogInformation(
                "Successfully merged AI data into item {ItemId}. Fields merged: {FieldCount}",
                existing.Id, command.FieldStrategies.Count);

            return Result<Guid>.Success(existing.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error merging AI data into item {ItemId}", command.ExistingItemId);
            // Cancellation is caught here too, since OperationCanceledException derives from
            // Exception, so a cancelled merge returns a failure carrying the exception message
            // instead of throwing.
            return Result<Guid>.Failure($"Error merging asset: {ex.Message}");
        }
    }

    /// <summary>
    /// Name is written on its own through SetName. The other five basic fields start from the
    /// entity's current values and are sent back together through UpdateBasicInfo.
    /// </summary>
    private void ApplyCoreMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        // Name/Description merge
        if (ShouldMergeField("Name", command, existing.Name, command.Name))
        {
            existing.SetName(command.Name);
        }

        // Reporting Mark / Road Name / Road Number
        var updateBasicInfo = false;
        // Snapshot of the current values. Example: with only RoadNumber in FieldStrategies under
        // UseNewValue and command.RoadNumber "1234", the call becomes UpdateBasicInfo(current
        // mark, current road name, "1234", current type, current scale).
        var reportingMark = existing.ReportingMark;
        var roadName = existing.RoadName;
        var roadNumber = existing.RoadNumber;
        var type = existing.Type;
        var scale = existing.Scale;

        if (ShouldMergeField("ReportingMark", command, existing.ReportingMark, command.ReportingMark))
        {
            reportingMark = command.ReportingMark;
            updateBasicInfo = true;
        }

        if (ShouldMergeField("RoadName", command, existing.RoadName, command.RoadName))
        {
            roadName = command.RoadName;
            updateBasicInfo = true;
        }

        if (ShouldMergeField("RoadNumber", command, existing.RoadNumber, command.RoadNumber))
        {
            roadNumber = command.RoadNumber;
            updateBasicInfo = true;
        }

        // Enum and boolean fields only merge when the command has a value. Their strings come from
        // ToString(), so the non-null assertion relies on HasValue being checked first.
        if (command.Type.HasValue && ShouldMergeField("Type", command, existing.Type.ToString(), command.Type.ToString()!))
        {
            // Value is read only after HasValue was checked in the condition above.
            type = command.Type.Value;
            updateBasicInfo = true;
        }

        if (ShouldMergeField("Scale", command, existing.Scale, command.Scale))
        {
            scale = command.Scale;
            updateBasicInfo = true;
        }

        // Fields are collected first and written in one call. Fields that were not selected pass
        // their current values, so only the merged ones change.
        if (updateBasicInfo)
        {
            existing.UpdateBasicInfo(reportingMark, roadName, roadNumber, type, scale);
        }
    }

    /// <summary>
    /// Each system block compares IdentificationSystem to a different value, so at most one of the
    /// eight blocks can run per command, while AlternateIdentifiers is handled independently. Every
    /// block is gated by the strategy of one key field but writes that system's whole set of fields
    /// from the command.
    /// </summary>
    private void ApplyGlobalIdentificationMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        // UIC Identification
        if (command.IdentificationSystem == IdentificationSystem.UIC &&
            ShouldMergeField("EuropeanVehicleNumber", command, existing.EuropeanVehicleNumber, command.EuropeanVehicleNumber))
        {
            // Gated only by EuropeanVehicleNumber, which ShouldMergeField requires to be
            // non-blank. The keeper marking, country code and interoperability code are passed as
            // they are, blank or not.
            existing.SetUicIdentification(
                command.EuropeanVehicleNumber,
                command.VehicleKeeperMarking,
                command.CountryCode,
                command.InteroperabilityCode);
        }

        // Chinese Identification
        if (command.IdentificationSystem == IdentificationSystem.Chinese &&
            !string.IsNullOrWhiteSpace(command.ChineseTypePrefix) &&
            !string.IsNullOrWhiteSpace(command.ChineseSerialNumber) &&
            ShouldMergeField("ChineseTypePrefix", command, existing.ChineseTypePrefix, command.ChineseTypePrefix))
        {
            // Both prefix and serial must be non-blank to get here; ChineseTypeName is not checked
            // and is passed as given.
            existing.SetChineseIdentification(
                command.ChineseTypePrefix,
                command.ChineseSerialNumber,
                command.ChineseTypeName);
        }

        // Japanese Identification
        if (command.IdentificationSystem == IdentificationSystem.Japanese &&
            !string.IsNullOrWhiteSpace(command.JapaneseClassCode) &&
            ShouldMergeField("JapaneseClassCode", command, existing.JapaneseClassCode, command.JapaneseClassCode))
        {
            // Only the class code is required; the series and unit numbers are passed as given.
            existing.SetJapaneseIdentification(
                command.JapaneseClassCode,
                command.JapaneseSeriesNumber,
                command.JapaneseUnitNumber);
        }

        // Indian Identification
        if (command.IdentificationSystem == IdentificationSystem.Indian &&
            !string.IsNullOrWhiteSpace(command.IndianZonalCode) &&
            !string.IsNullOrWhiteSpace(command.IndianSerialNumber) &&
            ShouldMergeField("IndianZonalCode", command, existing.IndianZonalCode, command.IndianZonalCode))
        {
            // Zonal code and serial number must both be non-blank; the Hindi abbreviation is
            // passed as given.
            existing.SetIndianIdentification(
                command.IndianZonalCode,
                command.IndianSerialNumber,
                command.IndianHindiAbbreviation);
        }

        // OSJD Identification
        if (command.IdentificationSystem == IdentificationSystem.OSJD &&
            !string.IsNullOrWhiteSpace(command.OsjdCode) &&
            ShouldMergeField("OsjdCode", command, existing.OsjdCode, command.OsjdCode))
        {
            existing.SetOsjdIdentification(command.OsjdCode);
        }

        // Australian Identification
        if (command.IdentificationSystem == IdentificationSystem.Australian &&
            !string.IsNullOrWhiteSpace(command.AustralianOperatorCode) &&
            !string.IsNullOrWhiteSpace(command.AustralianClassNumber) &&
            ShouldMergeField("AustralianOperatorCode", command, existing.AustralianOperatorCode, command.AustralianOperatorCode))
        {
            // Needs both operator code and class number, though the strategy is looked up under
            // AustralianOperatorCode only.
            existing.SetAustralianIdentification(
                command.AustralianOperatorCode,
                command.AustralianClassNumber);
        }

        // URVIS Identification
        if (command.IdentificationSystem == IdentificationSystem.URVIS &&
            !string.IsNullOrWhiteSpace(command.UrvisIdentifier) &&
            ShouldMergeField("UrvisIdentifier", command, existing.UrvisIdentifier, command.UrvisIdentifier))
        {
            existing.SetUrvisIdentification(command.UrvisIdentifier);
        }

        // Custom Identification
        if (command.IdentificationSystem == IdentificationSystem.Custom &&
            !string.IsNullOrWhiteSpace(command.CustomIdentifier) &&
            ShouldMergeField("CustomIdentifier", command, existing.CustomIdentifier, command.CustomIdentifier))
        {
            existing.SetCustomIdentification(command.CustomIdentifier);
        }

        // Alternate Identifiers
        if (ShouldMergeField("AlternateIdentifiers", command, existing.AlternateIdentifiers, command.AlternateIdentifiers))
        {
            // Runs regardless of IdentificationSystem, under its own strategy key.
            existing.SetAlternateIdentifiers(command.AlternateIdentifiers);
        }
    }

    private void ApplyPrototypeMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        if (command.PrototypeId.HasValue && command.PrototypeMatchConfidence.HasValue)
        {
            // A prototype link needs both the ID and the match confidence; with either missing,
            // the field is left alone whatever its strategy.
            if (ShouldMergeField("PrototypeId", command, existing.PrototypeId?.ToString(), command.PrototypeId.ToString()))
            {
                // Value on both nullables is read only inside the HasValue guard above.
                // ShouldMergeField sees the existing ID as null when no prototype is linked, so
                // PreferNonEmpty links only an item that has no prototype yet.
                existing.LinkToPrototype(command.PrototypeId.Value, command.PrototypeMatchConfidence.Value);
            }
        }
    }

    /// <summary>
    /// Same collect-then-write pattern as ApplyCoreMerges, covering manufacturer, model number, SKU
    /// and year.
    /// </summary>
    private void ApplyTechnicalSpecMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        var update = false;
        var mfr = existing.Manufacturer;
        var mdl = existing.ModelNumber;
        var sku = existing.ManufacturerSku;
        var year = existing.YearManufactured;

        if (ShouldMergeField("Manufacturer", command, existing.Manufacturer, command.Manufacturer))
        {
            mfr = command.Manufacturer;
            update = true;
        }

        if (ShouldMergeField("ModelNumber", command, existing.ModelNumber, command.ModelNumber))
        {
            mdl = command.ModelNumber;
            update = true;
        }

        if (ShouldMergeField("ManufacturerSku", command, existing.ManufacturerSku, command.ManufacturerSku))
        {
            sku = command.ManufacturerSku;
            update = true;
        }

        // The year is checked in its string form, e.g. 1998 becomes "1998". With no incoming year
        // the field is skipped even under UseNewValue.
        if (command.YearManufactured.HasValue &&
            ShouldMergeField("YearManufactured", command, existing.YearManufactured?.ToString(), command.YearManufactured.ToString()))
        {
            year = command.YearManufactured;
            update = true;
        }

        // Same pattern: unselected fields are sent back with their existing values.
        if (update)
        {
            existing.UpdateTechnicalSpecs(mfr, mdl, sku, year);
        }
    }

    /// <summary>
    /// Measurements are guarded by HasValue before conversion to strings, while the string fields
    /// rely on ShouldMergeField's blank check. Either way, a missing incoming value keeps the
    /// current one.
    /// </summary>
    private void ApplyPhysicalCharacteristicMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        var update = false;
        var length = existing.Length;
        var width = existing.Width;
        var height = existing.Height;
        var weight = existing.Weight;
        var color = existing.Color;
        var wheel = existing.WheelArrangement;
        var radius = existing.MinimumRadius;

        // Example: existing Length null, command Length set and strategy PreferNonEmpty gives
        // true, because the existing string is null. With an existing length present, the same
        // strategy gives false.
        if (command.Length.HasValue && ShouldMergeField("Length", command, existing.Length?.ToString(), command.Length.ToString()))
        {
            length = command.Length;
            update = true;
        }

        if (command.Width.HasValue && ShouldMergeField("Width", command, existing.Width?.ToString(), command.Width.ToString()))
        {
            width = command.Width;
            update = true;
        }

        if (command.Height.HasValue && ShouldMergeField("Height", command, existing.Height?.ToString(), command.Height.ToString()))
        {
            height = command.Height;
            update = true;
        }

        if (command.Weight.HasValue && ShouldMergeField("Weight", command, existing.Weight?.ToString(), command.Weight.ToString()))
        {
            weight = command.Weight;
            update = true;
        }

        if (ShouldMergeField("Color", command, existing.Color, command.Color))
        {
            color = command.Color;
            update = true;
        }

        if (ShouldMergeField("WheelArrangement", command, existing.WheelArrangement, command.WheelArrangement))
        {
            wheel = command.WheelArrangement;
            update = true;
        }

        if (ShouldMergeField("MinimumRadius", command, existing.MinimumRadius, command.MinimumRadius))
        {
            radius = command.MinimumRadius;
            update = true;
        }

        // Same pattern: one call, with existing values for fields that were not selected.
        if (update)
        {
            existing.UpdatePhysicalCharacteristics(length, width, height, weight, color, wheel, radius);
        }
    }

    private void ApplyClassificationMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
    }

    /// <summary>
    /// Collects seven operational fields into one UpdateOperationalDetails call, then handles
    /// decoder info and weathering through their own entity methods.
    /// </summary>
    private void ApplyOperationalDetailMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        var update = false;
        var coupler = existing.CouplerType;
        var truck = existing.TruckType;
        var sound = existing.HasSound;
        var dcc = existing.HasDcc;
        var address = existing.DccAddress;
        var power = existing.PowerType;
        var brand = existing.DecoderBrand;

        if (ShouldMergeField("CouplerType", command, existing.CouplerType, command.CouplerType))
        {
            coupler = command.CouplerType;
            update = true;
        }

        if (ShouldMergeField("TruckType", command, existing.TruckType, command.TruckType))
        {
            truck = command.TruckType;
            update = true;
        }

        // HasSound.Value is read only after HasValue. The incoming string is then "True" or
        // "False", never blank, so only the strategy decides.
        if (command.HasSound.HasValue && ShouldMergeField("HasSound", command, existing.HasSound.ToString(), command.HasSound.ToString()!))
        {
            sound = command.HasSound.Value;
            update = true;
        }

        if (command.HasDcc.HasValue && ShouldMergeField("HasDcc", command, existing.HasDcc.ToString(), command.HasDcc.ToString()!))
        {
            dcc = command.HasDcc.Value;
            update = true;
        }

        if (ShouldMergeField("DccAddress", command, existing.DccAddress, command.DccAddress))
        {
            address = command.DccAddress;
            update = true;
        }

        if (ShouldMergeField("PowerType", command, existing.PowerType, command.PowerType))
        {
            power = command.PowerType;
            update = true;
        }

        if (ShouldMergeField("DecoderBrand", command, existing.DecoderBrand, command.DecoderBrand))
        {
            brand = command.DecoderBrand;
            update = true;
        }

        // Same pattern for the operational fields collected above.
        if (update)
        {
            existing.UpdateOperationalDetails(coupler, truck, sound, dcc, address, power, brand);
        }

        // When either decoder field passes, both command values are written, including the one
        // whose own check did not pass.
        if (ShouldMergeField("DecoderManufacturer", command, existing.DecoderManufacturer, command.DecoderManufacturer) ||
            ShouldMergeField("DecoderModel", command, existing.DecoderModel, command.DecoderModel))
        {
            // Because || short-circuits, the DecoderModel check is not evaluated at all once
            // DecoderManufacturer passes.
            existing.SetDecoderInfo(command.DecoderManufacturer, command.DecoderModel);
        }

        if (command.IsWeathered.HasValue && ShouldMergeField("IsWeathered", command, existing.IsWeathered.ToString(), command.IsWeathered.ToString()!))
        {
            // Written through its own method, independent of the update flag above.
            existing.SetWeathering(command.IsWeathered.Value);
        }
    }

    /// <summary>
    /// Every group here is written with one call whenever any member's check passes, and all
    /// members are taken from the command, including those with no strategy or a blank value.
    /// Example: FrameMaterial "Brass" under UseNewValue, with no strategy for WeightDistribution,
    /// calls UpdateVisionPhysicalDetails("Brass", command.WeightDistribution) whatever that holds.
    /// Checks within a group stop at the first one that passes.
    /// </summary>
    private void ApplyVisionEnhancementMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        // --- Physical Details (Part 3) ---
        if (ShouldMergeField("FrameMaterial", command, existing.FrameMaterial, command.FrameMaterial) ||
            ShouldMergeField("WeightDistribution", command, existing.WeightDistribution, command.WeightDistribution))
        {
            existing.UpdateVisionPhysicalDetails(command.FrameMaterial, command.WeightDistribution);
        }

        // --- Mechanical Details (Part 4) ---
        if (ShouldMergeField("WheelProfile", command, existing.WheelProfile, command.WheelProfile) ||
            ShouldMergeField("ElectricalPickupType", command, existing.ElectricalPickupType, command.ElectricalPickupType) ||
            ShouldMergeField("BrakeSystemType", command, existing.BrakeSystemType, command.BrakeSystemType))
        {
            existing.UpdateVisionMechanicalDetails(command.WheelProfile, command.ElectricalPickupType, command.BrakeSystemType);
        }

        // --- Roof and Exterior Details (Part 5) ---
        if (ShouldMergeField("RoofType", command, existing.RoofType, command.RoofType) ||
            ShouldMergeField("RoofWalkwayType", command, existing.RoofWalkwayType, command.RoofWalkwayType) ||
            ShouldMergeField("GrabIronType", command, existing.GrabIronType, command.GrabIronType) ||
            ShouldMergeField("DynamicBrakeType", command, existing.DynamicBrakeType, command.DynamicBrakeType))
        {
            existing.UpdateVisionRoofDetails(command.RoofType, command.RoofWalkwayType, command.GrabIronType, command.DynamicBrakeType);
        }

        // --- Lighting Details (Part 6) ---
        if (ShouldMergeField("HeadlightType", command, existing.HeadlightType, command.HeadlightType) ||
            ShouldMergeField("MarkerLightsType", command, existing.MarkerLightsType, command.MarkerLightsType) ||
            (command.DitchLights.HasValue && ShouldMergeField("DitchLights", command, existing.DitchLights?.ToString(), command.DitchLights.ToString())) ||
            (command.RotatingBeacon.HasValue && ShouldMergeField("RotatingBeacon", command, existing.RotatingBeacon?.ToString(), command.RotatingBeacon.ToString())))
        {
            // The two flags are passed as nullable values, so a call triggered by HeadlightType
            // alone can pass null flags.
            existing.UpdateVisionLightingDetails(command.HeadlightType, command.MarkerLightsType, command.DitchLights, command.RotatingBeacon);
        }

        // --- Interior Details ---
        if ((command.CrewFiguresIncluded.HasValue && ShouldMergeField("CrewFiguresIncluded", command, existing.CrewFiguresIncluded?.ToString(), command.CrewFiguresIncluded.ToString())) ||
            ShouldMergeField("InteriorDetailLevel", command, existing.InteriorDetailLevel, command.InteriorDetailLevel) ||
            ShouldMergeField("InteriorLightingType", command, existing.InteriorLightingType, command.InteriorLightingType) ||
            ShouldMergeField("ControlStandType", command, existing.ControlStandType, command.ControlStandType))
        {
            existing.UpdateVisionInteriorDetails(command.CrewFiguresIncluded, command.InteriorDetailLevel, command.InteriorLightingType, command.ControlStandType);
        }

        // --- Paint and Weathering Details (Part 7) ---
        if (ShouldMergeField("PaintSchemeVariant", command, existing.PaintSchemeVariant, command.PaintSchemeVariant) ||
            ShouldMergeField("WeatheringPattern", command, existing.WeatheringPattern, command.WeatheringPattern) ||
            ShouldMergeField("DecalsApplied", command, existing.DecalsApplied, command.DecalsApplied) ||
            ShouldMergeField("CustomPaintwork", command, existing.CustomPaintwork, command.CustomPaintwork))
        {
            existing.UpdateVisionPaintDetails(command.PaintSchemeVariant, command.WeatheringPattern, command.DecalsApplied, command.CustomPaintwork);
        }

        // --- Packaging Details (Part 8) ---
        if (ShouldMergeField("CatalogNumber", command, existing.CatalogNumber, command.CatalogNumber) ||
            ShouldMergeField("UpcBarcode", command, existing.UpcBarcode, command.UpcBarcode) ||
            ShouldMergeField("BoxCondition", command, existing.BoxCondition, command.BoxCondition) ||
            (command.MsrpOriginal.HasValue && ShouldMergeField("MsrpOriginal", command, existing.MsrpOriginal?.ToString(), command.MsrpOriginal.ToString())) ||
            ShouldMergeField("LimitedEditionNumber", command, existing.LimitedEditionNumber, command.LimitedEditionNumber) ||
            ShouldMergeField("PackagingType", command, existing.PackagingType, command.PackagingType))
        {
            // MsrpOriginal is the only numeric member of this group. It joins the check only when
            // it has a value, but it is passed through either way.
            existing.UpdateVisionPackagingDetails(command.CatalogNumber, command.UpcBarcode, command.BoxCondition, command.MsrpOriginal, command.LimitedEditionNumber, command.PackagingType);
        }

        // --- Provenance Details (Part 10) ---
        if (ShouldMergeField("OriginalOwner", command, existing.OriginalOwner, command.OriginalOwner) ||
            ShouldMergeField("PurchaseMethod", command, existing.PurchaseMethod, command.PurchaseMethod) ||
            ShouldMergeField("SellerName", command, existing.SellerName, command.SellerName) ||
            ShouldMergeField("InvoiceNumber", command, existing.InvoiceNumber, command.InvoiceNumber))
        {
            existing.UpdateVisionProvenanceDetails(command.OriginalOwner, command.PurchaseMethod, command.SellerName, command.InvoiceNumber);
        }

        // --- History & Modifications ---
        if (ShouldMergeField("FactoryUpgrades", command, existing.FactoryUpgrades, command.FactoryUpgrades) ||
            ShouldMergeField("CustomModifications", command, existing.CustomModifications, command.CustomModifications) ||
            ShouldMergeField("ReplacementParts", command, existing.ReplacementParts, command.ReplacementParts))
        {
            existing.UpdateVisionModificationDetails(command.FactoryUpgrades, command.CustomModifications, command.ReplacementParts);
        }
    }

    /// <summary>
    /// Condition and current value each use their own entity method, while the four purchase fields
    /// are collected and written together.
    /// </summary>
    private void ApplyConditionAndValueMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        // Condition is checked in its ToString form, and Value is read only after HasValue.
        if (command.Condition.HasValue &&
            ShouldMergeField("Condition", command, existing.Condition.ToString(), command.Condition.ToString()!))
        {
            // Only the condition value is passed; the second argument is always null from this
            // handler.
            existing.UpdateCondition(command.Condition.Value, null);
        }

        // Snapshot of the current purchase values; fields that are not selected go back unchanged.
        var updatePurchase = false;
        var price = existing.PurchasePrice;
        var date = existing.PurchaseDate;
        var from = existing.PurchaseFrom;
        var insurance = existing.InsuranceValue;

        if (command.PurchasePrice.HasValue && ShouldMergeField("PurchasePrice", command, existing.PurchasePrice?.ToString(), command.PurchasePrice.ToString()))
        {
            price = command.PurchasePrice;
            updatePurchase = true;
        }

        if (command.PurchaseDate.HasValue && ShouldMergeField("PurchaseDate", command, existing.PurchaseDate?.ToString(), command.PurchaseDate.ToString()))
        {
            date = command.PurchaseDate;
            updatePurchase = true;
        }

        if (ShouldMergeField("PurchaseFrom", command, existing.PurchaseFrom, command.PurchaseFrom))
        {
            from = command.PurchaseFrom;
            updatePurchase = true;
        }

        if (command.InsuranceValue.HasValue && ShouldMergeField("InsuranceValue", command, existing.InsuranceValue?.ToString(), command.InsuranceValue.ToString()))
        {
            insurance = command.InsuranceValue;
            updatePurchase = true;
        }

        // Same pattern for the purchase fields; CurrentValue is written separately below.
        if (updatePurchase)
        {
            existing.UpdatePurchaseInfo(price, date, from, insurance);
        }

        if (command.CurrentValue.HasValue && ShouldMergeField("CurrentValue", command, existing.CurrentValue?.ToString(), command.CurrentValue.ToString()))
        {
            // Runs even when no purchase field changed, and SetValuation receives the non-null
            // value.
            existing.SetValuation(command.CurrentValue.Value);
        }
    }

    /// <summary>
    /// The location fields and the three collection-management fields form two separate groups.
    /// Each group is written whole when any of its members passes.
    /// </summary>
    private void ApplyStorageMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        // LocationId and StorageLocation are written together when either one passes.
        if ((command.LocationId.HasValue && ShouldMergeField("LocationId", command, existing.LocationId?.ToString(), command.LocationId.ToString())) ||
            ShouldMergeField("StorageLocation", command, existing.StorageLocation, command.StorageLocation))
        {
            // LocationId is passed as given, so a call triggered by StorageLocation alone passes
            // the command's LocationId, which may be null.
            existing.UpdateLocation(command.LocationId, command.StorageLocation);
        }

        if (ShouldMergeField("DisplayStatus", command, existing.DisplayStatus, command.DisplayStatus) ||
            ShouldMergeField("ServiceStatus", command, existing.ServiceStatus, command.ServiceStatus) ||
            ShouldMergeField("ConsistName", command, existing.ConsistName, command.ConsistName))
        {
            existing.UpdateCollectionManagement(command.DisplayStatus, command.ServiceStatus, command.ConsistName);
        }
    }

    /// <summary>
    /// Handles extended fields, notes, tags and custom fields in that order. Tags go through
    /// AddTags and custom fields through SetCustomField, one key at a time. Tags are checked with a
    /// null existing value and the fixed string "new", so any strategy other than PreserveExisting,
    /// or a missing entry, lets them through.
    /// </summary>
    private void ApplyCustomFieldMerges(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command)
    {
        // Metadata & Extended Fields
        if (ShouldMergeField("PublicDescription", command, existing.PublicDescription, command.PublicDescription) ||
            ShouldMergeField("HasOriginalBox", command, existing.HasOriginalBox, command.HasOriginalBox) ||
            ShouldMergeField("MissingParts", command, existing.MissingParts, command.MissingParts) ||
            ShouldMergeField("Modifications", command, existing.Modifications, command.Modifications) ||
            ShouldMergeField("ProductLine", command, existing.ProductLine, command.ProductLine))
        {
            // All five extended fields are written from the command when any one of them passes.
            existing.UpdateExtendedInfo(
                command.PublicDescription,
                command.HasOriginalBox,
                command.MissingParts,
                command.Modifications,
                command.ProductLine);
        }

        // Notes
        if (ShouldMergeField("Notes", command, existing.Notes, command.Notes))
        {
            existing.UpdateNotes(command.Notes);
        }

        // Tags
        if (command.Tags?.Any() == true && ShouldMergeField("Tags", command, null, "new"))
        {
            // Tags are additive by nature
            existing.AddTags(command.Tags.ToArray());
        }

        // Custom Fields
        if (command.CustomFields?.Any() == true)
        {
            // Each entry is checked independently, so one key failing its strategy does not stop
            // the rest. Example: with keys "Era" and "Livery" and only "CustomField_Era" in
            // FieldStrategies, only Era can be set.
            foreach (var customField in command.CustomFields)
            {
                // Each custom field has its own strategy key, "CustomField_" plus the key. The
                // existing value is passed as null, so PreferNonEmpty overwrites an existing
                // custom field whenever the new value is not blank. Null values are skipped.
                if (customField.Value != null &&
                    ShouldMergeField($"CustomField_{customField.Key}", command, null, customField.Value.ToString()!))
                {
                    // The original value object is stored, not the string form used for the check.
                    existing.SetCustomField(customField.Key, customField.Value);
                }
            }
        }
    }

    /// <summary>
    /// Handles photos in five steps: clean the incoming ID list, optionally soft-delete current
    /// photos, retarget incoming photos to this item with new display orders, settle which attached
    /// photo is primary, and then apply an explicit PrimaryPhotoId. Queries read saved state while
    /// all changes stay in memory until HandleAsync saves. Later steps therefore exclude
    /// photoIdsToAdd or add attachedPhotos by hand. Example of the first step: [A, Empty, A, B]
    /// becomes [A, B], keeping first-seen order.
    /// </summary>
    private async Task MergePhotosAsync(NorraTia.Domain.Entities.RollingStock existing, MergeAssetCommand command, CancellationToken cancellationToken)
    {
        // Step 1: Collect photo IDs to be attached (deduplicate in-memory)
        var photoIdsToAdd = command.PhotosToAdd
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // Step 2: Handle PreserveExistingPhotos flag - soft-delete existing photos not being kept
        if (!command.PreserveExistingPhotos)
        {
            // Soft-deletes every live photo of this item except the ones listed for re-attachment.
            // Without the exclusion, a photo that is already on the item and also in PhotosToAdd
            // would be deleted and then re-linked in the same save.
            var photosToDelete = await _context.Photos
                .Where(p => p.EntityId == existing.Id &&
                           p.EntityType == "RollingStock" &&
                           p.OrganizationId == command.OrganizationId &&
                           p.DeletedAt == null &&
                           !photoIdsToAdd.Contains(p.Id)) // Don't delete photos we're about to re-attach
                .ToListAsync(cancellationToken);

            // Each photo gets Delete and then the current user's ID in DeletedBy.
            foreach (var photo in photosToDelete)
            {
                photo.Delete();
                photo.DeletedBy = _currentUser.UserId.ToString();
            }

            // The count is logged even when it is zero.
            _logger.LogInformation(
                "Soft-deleted {PhotoCount} existing photos from item {ItemId}",
                photosToDelete.Count, existing.Id);
        }

        // Step 3: Retarget incoming photos to this entity
        var attachedPhotos = new List<NorraTia.Domain.Entities.Photo>();

        // With no usable IDs, steps 3 and 4 are skipped and only the PrimaryPhotoId override can
        // still run.
        if (photoIdsToAdd.Count > 0)
        {
            _logger.LogInformation(
                "Merging {PhotoCount} photos into item {ItemId}",
                photoIdsToAdd.Count, existing.Id);

            // Get the EntityType property for setting (private setter)
            var entityTypeProp = typeof(NorraTia.Domain.Entities.Photo).GetProperty("EntityType");
            // Looked up once before the loop. If it is missing, the exception reaches
            // HandleAsync's catch, so the whole merge returns a failure and nothing is saved.
            if (entityTypeProp == null)
            {
                throw new InvalidOperationException("Photo.EntityType property not found.");
            }

            // Determine if we should preserve the existing primary state
            var existingHasPrimary = command.PreserveExistingPhotos
                ? await _context.Photos
                    .AnyAsync(p => p.EntityId == existing.Id &&
                                  p.EntityType == "RollingStock" &&
                                  p.OrganizationId == command.OrganizationId &&
                                  p.DeletedAt == null &&
                                  !photoIdsToAdd.Contains(p.Id) &&
                                  p.IsPrimary, cancellationToken)
                : false;

            // Query for max display order only when preserving existing photos
            // Otherwise start at 0 for consistent ordering
            var nextDisplayOrder = command.PreserveExistingPhotos
                ? (await _context.Photos
                    .Where(p => p.EntityId == existing.Id &&
                               p.EntityType == "RollingStock" &&
                               p.OrganizationId == command.OrganizationId &&
                               p.DeletedAt == null &&
                               !photoIdsToAdd.Contains(p.Id))
                    .Select(p => (int?)p.DisplayOrder)
                    .MaxAsync(cancellationToken) ?? -1) + 1
                : 0;

            // Two values are set before this loop. existingHasPrimary is queried only when
            // existing photos are kept; otherwise those photos were just marked deleted in memory,
            // and a query would still see them as live. nextDisplayOrder continues after the kept
            // photos' highest order, e.g. kept orders 0, 1 and 4 give 5. With no kept photos,
            // MaxAsync over the nullable projection yields null, so (null ?? -1) + 1 gives 0.
            foreach (var photoId in photoIdsToAdd)
            {
                // Load photo without filtering by EntityId (it may belong to a source entity)
                var photo = await _context.Photos
                    .FirstOrDefaultAsync(p => p.Id == photoId &&
                                           p.OrganizationId == command.OrganizationId &&
                                           p.DeletedAt == null,
                                         cancellationToken);

                // Null covers an unknown ID, a photo of another organization and a soft-deleted
                // photo. Each is logged and skipped without failing the merge.
                if (photo != null)
                {
                    // Retarget to this entity
                    photo.SetEntityId(existing.Id);
                    // Together with SetEntityId, this moves the photo onto this item. The string
                    // matches the EntityType filter used by every photo query in this method.
                    entityTypeProp.SetValue(photo, "RollingStock");

                    // Preserve/assign display order deterministically
                    photo.UpdateDetails(photo.Position, nextDisplayOrder, photo.Caption);
                    // Position and Caption are kept and only DisplayOrder changes. Example:
                    // starting at 5, three attached photos get 5, 6 and 7 in PhotosToAdd order,
                    // and IDs that were not found use up no number.
                    nextDisplayOrder++;

                    attachedPhotos.Add(photo);
                    _logger.LogInformation("Photo {PhotoId} linked to item {ItemId}", photoId, existing.Id);
                }
                else
                {
                    _logger.LogWarning("Photo {PhotoId} not found for merge into item {ItemId}", photoId, existing.Id);
                }
            }

            // Step 4: Handle primary flag state
            if (attachedPhotos.Count > 0)
            {
                // When a kept photo is already primary, every incoming photo is demoted so the
                // item keeps a single primary.
                if (existingHasPrimary)
                {
                    // Preserve existing photos' primary state - ensure merged photos are not primary
                    foreach (var photo in attachedPhotos)
                    {
                        // Only photos already flagged primary are touched.
                        if (photo.IsPrimary)
                        {
                            photo.UnsetAsPrimary();
                        }
                    }
                }
                else
                {
                    // No primary photos exist; prefer incoming photo with IsPrimary=true, else first one
                    var designatedPrimary = attachedPhotos.FirstOrDefault(p => p.IsPrimary) ?? attachedPhotos[0];

                    // Example: attached P1 (not primary), P2 (primary) and P3 (primary) leave P2
                    // as primary and P3 unset. If none was flagged, P1, the first in PhotosToAdd
                    // order, becomes primary.
                    foreach (var photo in attachedPhotos)
                    {
                        if (photo.Id == designatedPrimary.Id)
                        {
                            photo.SetAsPrimary();
                        }
                        else if (photo.IsPrimary)
                        {
                            photo.UnsetAsPrimary();
                        }
                    }
                }
            }
        }

        // Step 5: Handle explicit PrimaryPhotoId override
        if (command.PrimaryPhotoId.HasValue && command.PrimaryPhotoId.Value != Guid.Empty)
        {
            // Load all photos for this entity (both merged and existing)
            var allEntityPhotos = await _context.Photos
                .Where(p => p.EntityId == existing.Id &&
                           p.EntityType == "RollingStock" &&
                           p.OrganizationId == command.OrganizationId &&
                           p.DeletedAt == null)
                .ToListAsync(cancellationToken);
            // The query reads saved rows, so retargeted photos, whose EntityId changed only in
            // memory, are added from attachedPhotos. The Id check keeps a photo that already
            // belonged to this item from appearing twice.
            allEntityPhotos.AddRange(attachedPhotos.Where(a => !allEntityPhotos.Any(p => p.Id == a.Id)));

            // The chosen photo can be a kept photo or one attached in this merge, and the choice
            // overrides the one made in step 4.
            var explicitPrimary = allEntityPhotos.FirstOrDefault(p => p.Id == command.PrimaryPhotoId.Value);
            if (explicitPrimary != null)
            {
                // Sets the chosen photo and clears every other primary, leaving at most one
                // primary among the loaded photos.
                foreach (var photo in allEntityPhotos)
                {
                    if (photo.Id == explicitPrimary.Id)
                    {
                        photo.SetAsPrimary();
                    }
                    else if (photo.IsPrimary)
                    {
                        photo.UnsetAsPrimary();
                    }
                }
            }
            else
            {
                // An unknown ID is only logged; the primary chosen in step 4 stands and the merge
                // still succeeds.
                _logger.LogWarning(
                    "Primary photo {PhotoId} not found for item {ItemId}",
                    command.PrimaryPhotoId.Value, existing.Id);
            }
        }
    }

    /// <summary>
    /// Returns true only when the command names this field in FieldStrategies; a field with no
    /// entry is never touched. Values are compared as strings, so callers convert numbers, dates,
    /// enums and flags with ToString() first. UseNewValue and Manual both only require a non-blank
    /// new value, so a blank or null incoming value never clears a field. PreferNonEmpty fills only
    /// a blank existing value, e.g. existing null and new "HO" gives true, while existing "N" and
    /// new "HO" gives false. PreserveExisting and any unlisted strategy give false.
    /// </summary>
    private bool ShouldMergeField(string fieldName, MergeAssetCommand command, string? existingValue, string? newValue)
    {
        // A missing entry returns false before any value is looked at, so every field is opt-in
        // per command.
        if (!command.FieldStrategies.TryGetValue(fieldName, out var strategy))
        {
            return false;
        }

        // Values are tested only for blankness and never compared with each other. A new value
        // equal to the existing one therefore still passes under UseNewValue and triggers the
        // update call, e.g. existing "HO" and new "HO" give true.
        return strategy switch
        {
            MergeStrategy.UseNewValue => !string.IsNullOrWhiteSpace(newValue),
            MergeStrategy.PreserveExisting => false,
            MergeStrategy.PreferNonEmpty => string.IsNullOrWhiteSpace(existingValue) && !string.IsNullOrWhiteSpace(newValue),
            MergeStrategy.Manual => !string.IsNullOrWhiteSpace(newValue), // Already confirmed by user
            _ => false
        };
    }
}
