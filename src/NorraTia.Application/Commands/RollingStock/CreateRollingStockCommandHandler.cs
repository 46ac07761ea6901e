/*
 * Builds and stores one new rolling stock record for the current organization from a create
 * command, or returns a failure result without throwing. It checks organization context and plan
 * quota first, then normalizes the identifying fields and applies each group of optional command
 * data to the entity through its domain setters. The entity, any vision analysis log and one Photo
 * per supplied URL are added to the context and written by a single SaveChangesAsync. After that
 * save, it precomputes physics (best-effort), removes TempInventory photos whose URLs were reused,
 * and records an activity entry. Any exception is logged and turned into a generic failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Vision;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Handler for CreateRollingStockCommand.
/// </summary>
public class CreateRollingStockCommandHandler : ICommandHandler<CreateRollingStockCommand, CreateRollingStockResult>
{
    /// <summary>
    /// Holds the tracked sets the new entity, its vision log and photos are added to. Two saves go
    /// through it: one for the asset and one for temp-photo cleanup.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IActivityLogService _activityLogService;
    /// <summary>
    /// Consulted before anything is built, so a denied quota leaves no entity, log or photo in the
    /// change tracker.
    /// </summary>
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<CreateRollingStockCommandHandler> _logger;
    /// <summary>
    /// Called only after the first save has succeeded, and wrapped in its own try so its failures
    /// never change the result.
    /// </summary>
    private readonly IPhysicsPrecomputeService _physicsPrecompute;

    public CreateRollingStockCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        IActivityLogService activityLogService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<CreateRollingStockCommandHandler> logger,
        IPhysicsPrecomputeService physicsPrecompute)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _activityLogService = activityLogService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _physicsPrecompute = physicsPrecompute;
        _logger = logger;
    }

    /// <summary>
    /// Runs validation, entity assembly, persistence and follow-up work in that order and reports
    /// the outcome in a CreateRollingStockResult instead of throwing. Callers must check Success,
    /// and QuotaExceeded for quota denials.
    /// </summary>
    public async Task<CreateRollingStockResult> HandleAsync(
        CreateRollingStockCommand command,
        CancellationToken cancellationToken = default)
    {
        // Every exception in the body, including OperationCanceledException from a cancelled
        // token, is caught below and becomes a failure result.
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant there is no organization to scope quota, entity or photos to, so
            // the handler stops before calling any other service.
            if (tenantId == null)
            {
                return new CreateRollingStockResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Quota validation
            var quotaCheck = await _subscriptionEnforcement.CanAddInventoryItemAsync(
                tenantId.Value, 
                cancellationToken);

            // A denied quota returns early with QuotaExceeded set and the tier to suggest, so the
            // caller can show an upgrade prompt rather than a plain error.
            if (!quotaCheck.IsAllowed)
            {
                _logger.LogWarning(
                    "Quota limit reached for organization {OrganizationId}: {DenialReason}",
                    tenantId.Value,
                    quotaCheck.DenialReason);

                // DenialReason may be null; the fixed message is used only in that case.
                return new CreateRollingStockResult
                {
                    Success = false,
                    ErrorMessage = quotaCheck.DenialReason ?? "You have reached your plan's item limit",
                    QuotaExceeded = true,
                    SuggestedUpgradeTier = quotaCheck.SuggestedUpgradeTier
                };
            }

            _logger.LogInformation("Creating rolling stock for organization {OrganizationId}", tenantId.Value);

            // Normalize AAR reporting mark to uppercase.
            // Prevents "klws" and "KLWS" (and any case variant) creating duplicate searchable owners.
            var normalizedReportingMark = (command.ReportingMark ?? string.Empty).Trim().ToUpperInvariant();

            // Normalize RoadNumber — blank becomes null so "1530" != "" (no false-match bucket).
            var normalizedRoadNumber = (command.RoadNumber ?? string.Empty).Trim();
            // Trimmed blanks become null rather than an empty string. For example, " 1530 " is
            // stored as "1530", while "   " or a null road number is stored as null.
            var storedRoadNumber = string.IsNullOrWhiteSpace(normalizedRoadNumber) ? null : normalizedRoadNumber;

            // Create rolling stock
            var rollingStock = NorraTia.Domain.Entities.RollingStock.Create(
                tenantId.Value,
                normalizedReportingMark,
                command.RoadName ?? "Unknown",
                command.Type,
                command.Scale,
                storedRoadNumber,
                RailroadEra.Unknown // Will be set below
            );

            // Name
            if (!string.IsNullOrWhiteSpace(command.Name))
            {
                // A blank or whitespace-only name leaves the name unset rather than overwriting it
                // with an empty value.
                rollingStock.SetName(command.Name);
            }

            if (command.VisionAnalysis != null)
            {
                // The vision mapping runs before the explicit command fields are applied. Any
                // later setter that writes the same properties therefore runs after the mapped
                // values. Confidence is only set when an analysis is present.
                VisionPersistenceMapper.Apply(command.VisionAnalysis, rollingStock);
                rollingStock.SetVisionConfidence(command.VisionAnalysis.Confidence);
            }
            
            // Identification system
            switch (command.IdentificationSystem)
            {
                // Only the chosen identification system's fields are read. Each case writes
                // nothing unless its required fields are non-blank, and any system not listed here
                // leaves identification untouched.
                case IdentificationSystem.UIC:
                    if (!string.IsNullOrWhiteSpace(command.EuropeanVehicleNumber))
                    {
                        // Keeper marking and country code are passed through even when null or
                        // blank. The fourth argument is always null on this path.
                        rollingStock.SetUicIdentification(
                            command.EuropeanVehicleNumber,
                            command.VehicleKeeperMarking,
                            command.CountryCode,
                            null);
                    }
                    break;

                case IdentificationSystem.ChineseModel:
                    // Both prefix and serial must be present. The type name is optional.
                    if (!string.IsNullOrWhiteSpace(command.ChineseTypePrefix) &&
                        !string.IsNullOrWhiteSpace(command.ChineseSerialNumber))
                    {
                        rollingStock.SetChineseIdentification(
                            command.ChineseTypePrefix,
                            command.ChineseSerialNumber,
                            command.ChineseTypeName);
                    }
                    break;

                case IdentificationSystem.JapaneseJNR:
                    if (!string.IsNullOrWhiteSpace(command.JapaneseClassCode))
                    {
                        rollingStock.SetJapaneseIdentification(
                            command.JapaneseClassCode,
                            command.JapaneseSeriesNumber,
                            command.JapaneseUnitNumber);
                    }
                    break;

                case IdentificationSystem.IndianRailways:
                    // Zonal code and serial number are required together. The class code may be
                    // null.
                    if (!string.IsNullOrWhiteSpace(command.IndianZonalCode) &&
                        !string.IsNullOrWhiteSpace(command.IndianSerialNumber))
                    {
                        rollingStock.SetIndianIdentification(
                            command.IndianZonalCode,
                            command.IndianSerialNumber,
                            command.IndianClassCode);
                    }
                    break;

                case IdentificationSystem.OSJD:
                    if (!string.IsNullOrWhiteSpace(command.OsjdCode))
                    {
                        rollingStock.SetOsjdIdentification(command.OsjdCode);
                    }
                    break;

                case IdentificationSystem.Australian:
                    // Operator code and class number must both be non-blank before anything is
                    // written.
                    if (!string.IsNullOrWhiteSpace(command.AustralianOperatorCode) &&
                        !string.IsNullOrWhiteSpace(command.AustralianClassNumber))
                    {
                        rollingStock.SetAustralianIdentification(
                            command.AustralianOperatorCode,
                            command.AustralianClassNumber);
                    }
                    break;

                case IdentificationSystem.URVIS:
                    if (!string.IsNullOrWhiteSpace(command.UniversalRailVehicleId))
                    {
                        rollingStock.SetUrvisIdentification(command.UniversalRailVehicleId);
                    }
                    break;

                case IdentificationSystem.Custom:
                    if (!string.IsNullOrWhiteSpace(command.CustomIdentifier))
                    {
                        rollingStock.SetCustomIdentification(command.CustomIdentifier);
                    }
                    break;
            }

            // Private owner flag
            if (command.IsPrivateOwner)
            {
                // Only a true flag is applied. False leaves whatever default the entity was
                // created with.
                rollingStock.SetPrivateOwner(true);
            }

            // Link to prototype
            if (command.PrototypeId.HasValue && command.PrototypeMatchConfidence.HasValue)
            {
                // The link needs both the prototype id and the match confidence. An id without a
                // confidence, or the reverse, is ignored.
                rollingStock.LinkToPrototype(command.PrototypeId.Value, command.PrototypeMatchConfidence.Value);
                _logger.LogInformation(
                    "🍃 Linked RollingStock to prototype {PrototypeId} with {Confidence}% confidence",
                    command.PrototypeId.Value, command.PrototypeMatchConfidence.Value);
            }

            // Manufacturer and ModelNumber
            if (!string.IsNullOrEmpty(command.Manufacturer) || !string.IsNullOrEmpty(command.ModelNumber))
            {
                // SKU and year manufactured are never supplied by this command, so they are passed
                // as null here.
                rollingStock.UpdateTechnicalSpecs(
                    manufacturer: command.Manufacturer,
                    modelNumber: command.ModelNumber,
                    manufacturerSku: null,
                    yearManufactured: null);
            }

            // Dimensions and Physical
            if (command.LengthInches.HasValue || command.WeightOunces.HasValue || 
                !string.IsNullOrWhiteSpace(command.Color))
            {
                // Width and height are always null on this path. Length, weight and color come
                // from the command, and one present value is enough to apply all five arguments.
                rollingStock.UpdatePhysicalCharacteristics(
                    length: command.LengthInches,
                    width: null,
                    height: null,
                    weight: command.WeightOunces,
                    color: command.Color);
            }

            // Era
            if (!string.IsNullOrWhiteSpace(command.Era))
            {
                // Era is a string here. The Unknown era given to Create stays unless this setter
                // runs.
                rollingStock.SetEra(command.Era);
            }

            // Condition
            rollingStock.UpdateCondition(
                condition: command.Condition,
                conditionAssessment: command.ConditionAssessment);

            // Purchase Information
            if (command.PurchasePrice.HasValue || 
                command.PurchaseDate.HasValue)
            {
                // The purchase location is stored only together with a price or a date. A location
                // on its own is not written.
                rollingStock.UpdatePurchaseInfo(
                    purchasePrice: command.PurchasePrice,
                    purchaseDate: command.PurchaseDate,
                    purchaseFrom: command.PurchaseLocation);
            }

            // Valuation is set only when a current value is supplied. Zero counts as supplied
            // because only HasValue is checked.
            if (command.CurrentValue.HasValue)
            {
                rollingStock.SetValuation(command.CurrentValue.Value);
            }

            // Notes
            if (!string.IsNullOrEmpty(command.Notes))
            {
                // Notes are set before the decoder step below, which may append to them.
                rollingStock.UpdateNotes(command.Notes);
            }

            // Operational Details
            rollingStock.UpdateOperationalDetails(
                couplerType: rollingStock.CouplerType,
                truckType: rollingStock.TruckType,
                hasSound: command.HasSound,
                hasDcc: command.HasDcc,
                dccAddress: command.DccAddress?.ToString(),
                powerType: command.PowerType,
                decoderBrand: command.DecoderBrand);

            // Decoder detail: persist manufacturer and model into the dedicated columns
            // only when at least one of the values is non-empty.
            if (!string.IsNullOrEmpty(command.DecoderModel) ||
                !string.IsNullOrEmpty(command.DecoderManufacturer))
            {
                // The manufacturer falls back to DecoderBrand only when DecoderManufacturer is
                // null. An empty string is passed through as it is, because ?? does not test for
                // empty.
                rollingStock.SetDecoderInfo(
                    manufacturer: command.DecoderManufacturer ?? command.DecoderBrand,
                    model:  command.DecoderModel);
            }

            // The free-text decoder goes into notes only when no DecoderBrand was given. With
            // notes "Boxed" and decoder "X" the result is "Boxed. Decoder: X". With no notes it is
            // "Decoder: X".
            if (!string.IsNullOrEmpty(command.DccDecoder) && string.IsNullOrEmpty(command.DecoderBrand))
            {
                // Append DCC decoder to notes if not already included in DecoderBrand
                var existingNotes = rollingStock.Notes ?? "";
                rollingStock.UpdateNotes(string.IsNullOrEmpty(existingNotes) 
                    ? $"Decoder: {command.DccDecoder}" 
                    : $"{existingNotes}. Decoder: {command.DccDecoder}");
            }

            // Weathering
            rollingStock.SetWeathering(command.IsWeathered);

            // Kitbashed status
            rollingStock.SetKitbashed(command.IsKitBashed);

            // Post-sale action
            rollingStock.SetDefaultPostSaleAction(command.DefaultPostSaleAction);

            // AAR Classification
            if (command.CategoryId.HasValue || command.SubTypeId.HasValue)
            {
                // Either id alone is enough, and the other is passed as null.
                rollingStock.SetClassification(
                    categoryId: command.CategoryId,
                    subTypeId: command.SubTypeId);
            }

            // User classification override
            if (!string.IsNullOrWhiteSpace(command.TypeOverride) ||
                !string.IsNullOrWhiteSpace(command.SubTypeOverride))
            {
                // Overrides are stored separately from the category and subtype ids above. One
                // non-blank value is enough to call the setter with both.
                rollingStock.SetClassificationOverride(
                    command.TypeOverride,
                    command.SubTypeOverride);
            }

            // ========================================
            // VISION ANALYSIS COLUMNS
            // ========================================
            
            // Physical & Structural Details
            if (!string.IsNullOrEmpty(command.FrameMaterial) ||
                !string.IsNullOrEmpty(command.WeightDistribution))
            {
                // Each vision group below follows the same rule: its setter runs only when at
                // least one of the fields tested in its condition is present, and then it receives
                // every field of the group.
                rollingStock.UpdateVisionPhysicalDetails(
                    command.FrameMaterial,
                    command.WeightDistribution);
            }

            // Running Gear & Mechanical
            if (!string.IsNullOrEmpty(command.WheelProfile) ||
                !string.IsNullOrEmpty(command.ElectricalPickupType) ||
                !string.IsNullOrEmpty(command.BrakeSystemType))
            {
                rollingStock.UpdateVisionMechanicalDetails(
                    command.WheelProfile,
                    command.ElectricalPickupType,
                    command.BrakeSystemType);
            }

            // Roof & Access Features
            if (!string.IsNullOrEmpty(command.RoofType) ||
                !string.IsNullOrEmpty(command.RoofWalkwayType) ||
                !string.IsNullOrEmpty(command.GrabIronType) ||
                !string.IsNullOrEmpty(command.DynamicBrakeType))
            {
                rollingStock.UpdateVisionRoofDetails(
                    command.RoofType,
                    command.RoofWalkwayType,
                    command.GrabIronType,
                    command.DynamicBrakeType);
            }

            // Lighting & Electronics
            if (!string.IsNullOrEmpty(command.HeadlightType) ||
                !string.IsNullOrEmpty(command.MarkerLightsType) ||
                command.DitchLights.HasValue ||
                command.RotatingBeacon.HasValue)
            {
                // The lighting flags are nullable booleans tested with HasValue, so an explicit
                // false still triggers this update.
                rollingStock.UpdateVisionLightingDetails(
                    command.HeadlightType,
                    command.MarkerLightsType,
                    command.DitchLights,
                    command.RotatingBeacon);
            }

            // Interior Details
            if (command.CrewFiguresIncluded.HasValue ||
                !string.IsNullOrEmpty(command.InteriorDetailLevel) ||
                !string.IsNullOrEmpty(command.InteriorLightingType) ||
                !string.IsNullOrEmpty(command.ControlStandType))
            {
                rollingStock.UpdateVisionInteriorDetails(
                    command.CrewFiguresIncluded,
                    command.InteriorDetailLevel,
                    command.InteriorLightingType,
                    command.ControlStandType);
            }

            // Paint & Finish Details
            if (!string.IsNullOrEmpty(command.PaintSchemeVariant) ||
                !string.IsNullOrEmpty(command.WeatheringPattern) ||
                !string.IsNullOrEmpty(command.DecalsApplied) ||
                !string.IsNullOrEmpty(command.CustomPaintwork))
            {
                rollingStock.UpdateVisionPaintDetails(
                    command.PaintSchemeVariant,
                    command.WeatheringPattern,
                    command.DecalsApplied,
                    command.CustomPaintwork);
            }

            // Packaging & Collectibility
            if (!string.IsNullOrEmpty(command.CatalogNumber) ||
                !string.IsNullOrEmpty(command.UpcBarcode) ||
                !string.IsNullOrEmpty(command.BoxCondition) ||
                command.MsrpOriginal.HasValue ||
                !string.IsNullOrEmpty(command.LimitedEditionNumber) ||
                !string.IsNullOrEmpty(command.PackagingType))
            {
                // MSRP counts as present through HasValue, so an MSRP of zero triggers the
                // packaging update on its own.
                rollingStock.UpdateVisionPackagingDetails(
                    command.CatalogNumber,
                    command.UpcBarcode,
                    command.BoxCondition,
                    command.MsrpOriginal,
                    command.LimitedEditionNumber,
                    command.PackagingType);
            }

            // Provenance & History
            if (!string.IsNullOrEmpty(command.OriginalOwner) ||
                !string.IsNullOrEmpty(command.PurchaseMethod) ||
                !string.IsNullOrEmpty(command.SellerName) ||
                !string.IsNullOrEmpty(command.InvoiceNumber))
            {
                rollingStock.UpdateVisionProvenanceDetails(
                    command.OriginalOwner,
                    command.PurchaseMethod,
                    command.SellerName,
                    command.InvoiceNumber);
            }

            // Modifications & Upgrades
            if (!string.IsNullOrEmpty(command.FactoryUpgrades) ||
                !string.IsNullOrEmpty(command.CustomModifications) ||
                !string.IsNullOrEmpty(command.ReplacementParts))
            {
                rollingStock.UpdateVisionModificationDetails(
                    command.FactoryUpgrades,
                    command.CustomModifications,
                    command.ReplacementParts);
            }

            // Weight Specifications
            if (command.LightWeightLbs.HasValue ||
                command.LoadLimitLbs.HasValue ||
                command.CapacityLbs.HasValue ||
                command.TareWeightKg.HasValue ||
                command.PayloadCapacityKg.HasValue ||
                command.GrossWeightKg.HasValue)
            {
                // Imperial and metric weight fields are passed side by side with no conversion
                // between them.
                rollingStock.UpdateWeightSpecifications(
                    command.LightWeightLbs,
                    command.LoadLimitLbs,
                    command.CapacityLbs,
                    command.GrossRailLoadLbs,
                    command.TareWeightKg,
                    command.PayloadCapacityKg,
                    command.GrossWeightKg);
            }

            // External Dimensions
            if (command.EavesWidthFt.HasValue ||
                command.EavesHeightFt.HasValue ||
                command.LengthMm.HasValue ||
                command.WidthMm.HasValue ||
                command.HeightMm.HasValue)
            {
                // Feet and millimetre dimensions are stored as given. Nothing here converts one
                // unit into the other.
                rollingStock.UpdateExternalDimensions(
                    command.EavesWidthFt,
                    command.EavesHeightFt,
                    command.ExtremeWidthFt,
                    command.ExtremeHeightFt,
                    command.LengthMm,
                    command.WidthMm,
                    command.HeightMm);
            }

            // Internal Dimensions
            if (command.InsideLengthFt.HasValue ||
                command.InsideWidthFt.HasValue ||
                command.VolumeCubicFeet.HasValue ||
                command.VolumeCubicMeters.HasValue)
            {
                rollingStock.UpdateInternalDimensions(
                    command.InsideLengthFt,
                    command.InsideWidthFt,
                    command.InsideHeightFt,
                    command.VolumeCubicFeet,
                    command.VolumeCubicMeters);
            }

            // Loading Gauge & Clearance
            if (!string.IsNullOrEmpty(command.ClearancePlate) ||
                !string.IsNullOrEmpty(command.GaugeType) ||
                command.GaugeWidthMm.HasValue ||
                command.MaxAxleLoadTonnes.HasValue)
            {
                // The clearance flag and preferred measurement system are passed along whenever
                // any of the tested gauge fields is present.
                rollingStock.UpdateLoadingGaugeAndClearance(
                    command.ClearancePlate,
                    command.ExceedsClearance,
                    command.GaugeType,
                    command.GaugeWidthMm,
                    command.MaxAxleLoadTonnes,
                    command.PreferredMeasurementSystem);
            }
            // ========================================

            // Set creator
            if (_currentUserService.UserId != Guid.Empty)
            {
                // An empty GUID means no user id was resolved. CreatedBy is then left as the
                // entity set it.
                rollingStock.CreatedBy = _currentUserService.UserId.ToString();
            }

            // Always mark as parent since this is the primary creation path
            rollingStock.MarkAsParent();

            // ==================================================================================
            // DRAFT MODE - Mark incomplete items as draft for AssetAdd flow
            // ==================================================================================
            if (command.IsDraft || command.Status == RollingStockStatus.Draft)
            {
                // Either the IsDraft flag or a Draft status is enough to mark the item as draft.
                rollingStock.MarkAsDraft();
                _logger.LogInformation("Created draft rolling stock for AssetAdd workflow");
            }

            // Save to database first
            await _context.RollingStocks.AddAsync(rollingStock, cancellationToken);

            // The log is tied to the new asset's id and the organization, and is staged so that it
            // is written in the same save as the asset.
            if (command.VisionAnalysis != null)
            {
                // Preserve vision analysis log closure when AI created the asset inline.
                var visionLog = VisionAnalysisLogFactory.ForAnalysis(
                    dto: command.VisionAnalysis,
                    organizationId: tenantId.Value,
                    rollingStockId: rollingStock.Id,
                    promptVersion: "photo-first-create-v1");
                _context.VisionAnalysisLogs.Add(visionLog);
            }

            // Create Photo entities for each uploaded photo
            if (command.PhotoUrls != null && command.PhotoUrls.Any())
            {
                // Post-increment gives the first photo order 0. Three URLs produce display orders
                // 0, 1 and 2 with storage keys photo_0.jpg, photo_1.jpg and photo_2.jpg.
                int displayOrder = 0;
                foreach (var photoUrl in command.PhotoUrls)
                {
                    // Each photo is attached to the rolling stock with the "RollingStock" entity
                    // type, and starts out unprocessed so vision processing can pick it up.
                    var photo = Photo.Create(
                        organizationId: tenantId.Value,
                        entityId: rollingStock.Id,
                        entityType: "RollingStock",
                        storageUrl: photoUrl,
                        storageKey: $"photo_{displayOrder}.jpg",
                        contentType: "image/jpeg",
                        position: PhotoPosition.Other,
                        userId: _currentUserService.UserId,
                        displayOrder: displayOrder++,
                        status: VisionProcessingStatus.Unprocessed);

                    await _context.Photos.AddAsync(photo, cancellationToken);
                }
            }

            // Single SaveChanges covering the asset row, vision-analysis log, and
            // any inline Photo entities — composed in EF's change tracker into
            // one transaction.
            await _context.SaveChangesAsync(cancellationToken);

            // Precompute physics row for the newly created rolling stock.
            // Best-effort: a calculation failure here must NOT fail the asset
            // creation (the entity is already persisted by the SaveChangesAsync
            // above).
            try
            {
                // At this point the asset is already stored, so this call runs against a persisted
                // record. A failure is only logged as a warning.
                await _physicsPrecompute.CreateProfileAsync(rollingStock.Id, cancellationToken);
            }
            catch (Exception physicsEx)
            {
                _logger.LogWarning(physicsEx,
                    "Physics precompute failed for newly created rolling stock {RollingStockId} (asset creation unaffected)",
                    rollingStock.Id);
            }

            // Cleanup orphaned TempInventory photos after successful save
            if (command.PhotoUrls != null && command.PhotoUrls.Any())
            {
                // The query matches on the "TempInventory" entity type, so the "RollingStock"
                // photos just saved with the same URLs are not selected. Contains over the URL
                // list is translated by EF Core into an IN filter.
                var tempPhotos = await _context.Photos
                    .Where(p => p.EntityType == "TempInventory" && command.PhotoUrls.Contains(p.StorageUrl))
                    .ToListAsync(cancellationToken);

                if (tempPhotos.Any())
                {
                    _logger.LogInformation(
                        "Cleaning up {Count} orphaned TempInventory photos for organization {OrganizationId}",
                        tempPhotos.Count,
                        tenantId.Value);

                    _context.Photos.RemoveRange(tempPhotos);
                    // This is a second, separate save. An exception here reaches the outer catch
                    // and produces a failure result even though the asset and its photos were
                    // already stored.
                    await _context.SaveChangesAsync(cancellationToken);
                }
            }

            // Log activity
            await _activityLogService.LogAssetCreatedAsync(
                _currentUserService.UserId,
                tenantId.Value,
                "RollingStock",
                rollingStock.Id,
                $"Created {rollingStock.ReportingMark} {rollingStock.RoadNumber}".Trim(),
                null,
                null,
                new
                {
                    rollingStock.ReportingMark,
                    rollingStock.RoadNumber,
                    rollingStock.Manufacturer,
                    rollingStock.Scale
                },
                cancellationToken);

            // Logged only after the physics step, the photo cleanup and the activity entry have
            // all finished.
            _logger.LogInformation(
                "Created rolling stock {Id} for organization {OrganizationId}",
                rollingStock.Id,
                tenantId.Value);

            // Results are read back from the entity, so the caller sees the normalized values,
            // such as the uppercased reporting mark. This path always reports Created, not a
            // duplicate, and no parent item.
            return new CreateRollingStockResult
            {
                Success = true,
                Id = rollingStock.Id,
                OrganizationId = rollingStock.OrganizationId,
                ReportingMark = rollingStock.ReportingMark,
                RoadNumber = rollingStock.RoadNumber,
                Manufacturer = rollingStock.Manufacturer,
                Scale = rollingStock.Scale,
                Status = CreateRollingStockStatus.Created,
                IsDuplicate = false,
                ParentItemId = null
            };
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log. The caller receives the fixed message
            // below, with no exception details.
            _logger.LogError(ex, "Error creating rolling stock");

            return new CreateRollingStockResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the rolling stock"
            };
        }
    }
}
