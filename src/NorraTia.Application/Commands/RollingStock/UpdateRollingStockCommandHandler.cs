/*
 * Applies a partial update to one rolling stock item owned by the caller's current organization
 * and returns the mapped RollingStockDto, or a failure Result. HandleAsync validates the command,
 * resolves the tenant, loads the item, then applies each group of fields only when the command
 * carries at least one value for that group, filling unsupplied fields from the item's stored
 * values. A location change also queues a LocationHistory record, and a single CommitAsync saves
 * the edits. After the commit, a physics recompute runs best effort, an activity entry is logged,
 * and the item is mapped to the DTO.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Handler for UpdateRollingStockCommand
/// </summary>
public class UpdateRollingStockCommandHandler : ICommandHandler<UpdateRollingStockCommand, Result<RollingStockDto>>
{
    /// <summary>
    /// Supplies the RollingStocks and LocationHistories repositories. HandleAsync calls CommitAsync
    /// once, after every entity edit and any LocationHistory add.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IValidator<UpdateRollingStockCommand> _validator;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IActivityLogService _activityLogService;
    /// <summary>
    /// Used only after CommitAsync, inside its own try/catch, so its exceptions never reach the
    /// outer failure path.
    /// </summary>
    private readonly IPhysicsPrecomputeService _physicsPrecompute;
    private readonly ILogger<UpdateRollingStockCommandHandler> _logger;

    /// <summary>
    /// The parameter order differs from the field order: logger comes before physicsPrecompute.
    /// Callers using positional arguments must follow the parameter list.
    /// </summary>
    public UpdateRollingStockCommandHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IValidator<UpdateRollingStockCommand> validator,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        IActivityLogService activityLogService,
        ILogger<UpdateRollingStockCommandHandler> logger,
        IPhysicsPrecomputeService physicsPrecompute)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _validator = validator;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _activityLogService = activityLogService;
        _physicsPrecompute = physicsPrecompute;
        _logger = logger;
    }

    /// <summary>
    /// Reports problems through Result values rather than exceptions. It returns early on a
    /// validation failure, a missing tenant, or an item that is missing or belongs to another
    /// organization; nothing is changed in those cases.
    /// </summary>
    public async Task<Result<RollingStockDto>> HandleAsync(UpdateRollingStockCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate command
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            // Errors are grouped by PropertyName. For example, two messages on RoadNumber and one
            // on Scale become a dictionary with RoadNumber holding both messages and Scale holding
            // one.
            if (!validationResult.IsValid)
            {
                return Result<RollingStockDto>.ValidationFailure(validationResult.Errors
                    .GroupBy(x => x.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray()));
            }

            // Get current organization from tenant context
            var organizationId = _tenantService.GetCurrentTenantId();

            // Guid.Empty means no tenant was resolved, so the code stops before any repository
            // lookup.
            if (organizationId == Guid.Empty)
            {
                return Result<RollingStockDto>.Failure("No organization context available");
            }

            // Get existing rolling stock item
            var rollingStock = await _unitOfWork.RollingStocks.GetByIdAsync(command.Id, cancellationToken);
            // An item from another organization gets the same "not found" message as a missing id,
            // so the response doesn't distinguish the two.
            if (rollingStock == null || rollingStock.OrganizationId != organizationId)
            {
                return Result<RollingStockDto>.Failure("Rolling stock item not found");
            }

            // Update rolling stock properties — non-destructive per-field updates.
            // Each guard fires when ANY field in that group is non-null, and null fields
            // fall back to their current value so a minimal DTO (e.g. just IdentificationSystem)
            // never wipes mandatory fields like ReportingMark or RoadName.

            // Name is optional and only applied when supplied
            if (!string.IsNullOrEmpty(command.Name))
                rollingStock.SetName(command.Name);

            // Only a null field means "keep", because ?? tests for null. A command carrying just
            // RoadNumber calls UpdateBasicInfo with the stored ReportingMark, RoadName, Type and
            // Scale plus the new number. An empty-string ReportingMark is not null, so it replaces
            // the stored mark.
            if (HasBasicInfoChanges(command))
            {
                rollingStock.UpdateBasicInfo(
                    command.ReportingMark           ?? rollingStock.ReportingMark,
                    command.RoadName                ?? rollingStock.RoadName,
                    command.RoadNumber              ?? rollingStock.RoadNumber,
                    command.Type                    ?? rollingStock.Type,
                    command.Scale                   ?? rollingStock.Scale);
            }

            // Update technical specifications if provided
            if (HasTechnicalSpecChanges(command))
            {
                // YearManufactured is nullable, so an omitted year keeps the stored one while the
                // other three strings follow the same null-means-keep rule.
                rollingStock.UpdateTechnicalSpecs(
                    command.Manufacturer            ?? rollingStock.Manufacturer,
                    command.ModelNumber             ?? rollingStock.ModelNumber,
                    command.ManufacturerSku         ?? rollingStock.ManufacturerSku,
                    command.YearManufactured        ?? rollingStock.YearManufactured);
            }

            // Update physical characteristics if provided
            if (HasPhysicalCharacteristicsChanges(command))
            {
                // The helper checks HasValue, not the amount, so a Length of 0 counts as supplied
                // and overwrites the stored length.
                rollingStock.UpdatePhysicalCharacteristics(
                    length:         command.Length          ?? rollingStock.Length,
                    width:          command.Width           ?? rollingStock.Width,
                    height:         command.Height          ?? rollingStock.Height,
                    weight:         command.Weight          ?? rollingStock.Weight,
                    color:          command.Color           ?? rollingStock.Color);
            }

            // Update operational characteristics if provided
            if (HasOperationalDetailsChanges(command))
            {
                // hasSound takes HasSound first, then IsSoundEquipped, then the stored value. For
                // example, HasSound null and IsSoundEquipped true gives true. This block also runs
                // when only DecoderModel or DecoderManufacturer is sent, re-applying stored
                // values.
                rollingStock.UpdateOperationalDetails(
                    couplerType:   command.CouplerType ?? rollingStock.CouplerType,
                    truckType:     command.TruckType ?? rollingStock.TruckType,
                    hasSound:      command.HasSound ?? command.IsSoundEquipped ?? rollingStock.HasSound,
                    hasDcc:        command.HasDcc ?? rollingStock.HasDcc,
                    dccAddress:    command.DccAddress ?? rollingStock.DccAddress,
                    powerType:     command.PowerType ?? rollingStock.PowerType,
                    decoderBrand:  command.DecoderBrand ?? rollingStock.DecoderBrand);
            }

            // Update decoder info if provided
            if (!string.IsNullOrEmpty(command.DecoderModel) || !string.IsNullOrEmpty(command.DecoderManufacturer))
            {
                // This guard uses IsNullOrEmpty, while the operational helper tests != null. The
                // manufacturer falls back to DecoderBrand before the stored value: with
                // DecoderManufacturer null, DecoderBrand set and DecoderModel set, the brand
                // becomes the decoder manufacturer.
                rollingStock.SetDecoderInfo(
                    command.DecoderManufacturer ?? command.DecoderBrand ?? rollingStock.DecoderManufacturer, 
                    command.DecoderModel ?? rollingStock.DecoderModel);
            }

            // Update purchase information if provided
            if (HasPurchaseInfoChanges(command))
            {
                // Price and date are nullable values and PurchaseFrom a reference, so each is kept
                // independently when omitted.
                rollingStock.UpdatePurchaseInfo(
                    purchasePrice:  command.PurchasePrice ?? rollingStock.PurchasePrice,
                    purchaseDate:   command.PurchaseDate ?? rollingStock.PurchaseDate,
                    purchaseFrom:   command.PurchaseFrom ?? rollingStock.PurchaseFrom);
            }

            // Update condition if provided
            if (command.Condition.HasValue)
            {
                // Condition is applied only when the command has a value. No fallback is needed
                // because it is a single field.
                rollingStock.UpdateCondition(command.Condition.Value);
            }

            // Update location info — create a LocationHistory record if the location changed
            var previousLocationId = rollingStock.LocationId;
            // Either LocationId or StorageLocation triggers the update, and the other keeps its
            // stored value. Because null falls back, this path cannot clear LocationId.
            if (command.LocationId.HasValue || command.StorageLocation != null)
            {
                rollingStock.UpdateLocation(
                    command.LocationId ?? rollingStock.LocationId,
                    command.StorageLocation ?? rollingStock.StorageLocation);

                // Compares against previousLocationId, which was read before UpdateLocation. A
                // change to StorageLocation only, or a resubmitted identical LocationId, adds no
                // history row.
                if (previousLocationId != rollingStock.LocationId)
                {
                    // The record captures the organization, both location ids, the current user
                    // and the UTC time of this request.
                    var locationHistory = LocationHistory.Create(
                        organizationId,
                        rollingStock.Id,
                        previousLocationId,
                        rollingStock.LocationId,
                        movedById: _currentUserService.UserId,
                        movedAtUtc: DateTime.UtcNow,
                        reason: "Location updated via UpdateRollingStock");
                    // Only added to the repository here; it is persisted by the CommitAsync call
                    // further down, together with the item edits.
                    await _unitOfWork.LocationHistories.AddAsync(locationHistory, cancellationToken);
                }
            }

            // Update classification — leave untouched when the caller omits it, otherwise a
            // second mobile submit (no category) would NULL a user-chosen category.
            if (command.CategoryId.HasValue || command.SubTypeId.HasValue)
            {
                // CategoryId falls back to the stored value, but SubTypeId is passed as sent. A
                // command with only CategoryId therefore passes a null SubTypeId.
                rollingStock.SetClassification(command.CategoryId ?? rollingStock.CategoryId, command.SubTypeId);
            }
            // Any non-null Era, including an empty string, is applied.
            if (command.Era != null)
                rollingStock.SetEra(command.Era);

            // Update identification system if provided
            if (command.IdentificationSystem.HasValue)
            {
                // The scheme-specific blocks below test the command's IdentificationSystem, not
                // the stored one. Scheme details are written only when the same request names that
                // system.
                rollingStock.SetIdentificationSystem(command.IdentificationSystem.Value);
            }
            // IsPrivateOwner is written only when it has a value; an omitted flag keeps the stored
            // one.
            if (command.IsPrivateOwner.HasValue)
                rollingStock.SetPrivateOwner(command.IsPrivateOwner.Value);

            // Update UIC identification if provided
            if (command.IdentificationSystem == IdentificationSystem.UIC && !string.IsNullOrEmpty(command.EuropeanVehicleNumber))
            {
                // Only EuropeanVehicleNumber is required. The keeper marking, country code and
                // interoperability code are passed through even when null.
                rollingStock.SetUicIdentification(
                    command.EuropeanVehicleNumber,
                    command.VehicleKeeperMarking, 
                    command.CountryCode,
                    command.InteroperabilityCode);
            }

            // Update Chinese identification if provided
            if (command.IdentificationSystem == IdentificationSystem.Chinese && 
                !string.IsNullOrEmpty(command.ChineseTypePrefix) && !string.IsNullOrEmpty(command.ChineseSerialNumber))
            {
                // Requires both the type prefix and the serial number; ChineseTypeName may be
                // null.
                rollingStock.SetChineseIdentification(
                    command.ChineseTypePrefix, 
                    command.ChineseSerialNumber,
                    command.ChineseTypeName);
            }

            // Update Japanese identification if provided
            if (command.IdentificationSystem == IdentificationSystem.Japanese && !string.IsNullOrEmpty(command.JapaneseClassCode))
            {
                // Requires only the class code; the series and unit numbers pass through as sent.
                rollingStock.SetJapaneseIdentification(
                    command.JapaneseClassCode,
                    command.JapaneseSeriesNumber,
                    command.JapaneseUnitNumber);
            }

            // Update Indian identification if provided
            if (command.IdentificationSystem == IdentificationSystem.Indian && 
                !string.IsNullOrEmpty(command.IndianZonalCode) && !string.IsNullOrEmpty(command.IndianSerialNumber))
            {
                // Requires the zonal code and the serial number; the Hindi abbreviation is
                // optional.
                rollingStock.SetIndianIdentification(
                    command.IndianZonalCode, 
                    command.IndianSerialNumber,
                    command.IndianHindiAbbreviation);
            }

            // Update OSJD identification if provided
            if (command.IdentificationSystem == IdentificationSystem.OSJD && !string.IsNullOrEmpty(command.OsjdCode))
            {
                // A single required code; an empty OsjdCode leaves the stored identification
                // unchanged.
                rollingStock.SetOsjdIdentification(command.OsjdCode);
            }

            // Update Australian identification if provided
            if (command.IdentificationSystem == IdentificationSystem.Australian && 
                !string.IsNullOrEmpty(command.AustralianOperatorCode) && !string.IsNullOrEmpty(command.AustralianClassNumber))
            {
                // Both the operator code and the class number must be non-empty, or nothing is
                // written.
                rollingStock.SetAustralianIdentification(
                    command.AustralianOperatorCode, 
                    command.AustralianClassNumber);
            }

            // Update URVIS identification if provided
            if (command.IdentificationSystem == IdentificationSystem.URVIS && !string.IsNullOrEmpty(command.UrvisIdentifier))
            {
                // Written only when IdentificationSystem is URVIS and the identifier is non-empty.
                rollingStock.SetUrvisIdentification(command.UrvisIdentifier);
            }

            // Update Custom identification if provided
            if (command.IdentificationSystem == IdentificationSystem.Custom && !string.IsNullOrEmpty(command.CustomIdentifier))
            {
                // Written only when IdentificationSystem is Custom and the identifier is
                // non-empty.
                rollingStock.SetCustomIdentification(command.CustomIdentifier);
            }

            // Update Vision business fields if provided
            if (command.CatalogNumber != null)
                rollingStock.UpdateVisionPackagingDetails(
                    command.CatalogNumber, null, null, null, null, null);

            // Update notes if provided
            if (command.Notes != null)
            {
                // Any non-null value replaces the notes, so an empty string clears them.
                rollingStock.UpdateNotes(command.Notes);
            }

            // Update tags if provided
            if (command.Tags != null)
            {
                // Remove all existing tags then add the new ones
                rollingStock.RemoveTags(rollingStock.Tags.ToArray());
                // Tags was copied with ToArray before RemoveTags, so the removal receives a
                // snapshot. An empty command.Tags list clears every tag, while a null one leaves
                // them as they are.
                if (command.Tags.Any())
                {
                    // Only reached with a non-empty list; the new tags replace the ones removed
                    // just above.
                    rollingStock.AddTags(command.Tags.ToArray());
                }
            }

            // Update custom fields if provided
            if (command.CustomFields != null)
            {
                // Each key is set on its own and no key is removed here. Stored fields absent from
                // the dictionary are left as they are.
                foreach (var field in command.CustomFields)
                {
                    rollingStock.SetCustomField(field.Key, field.Value);
                }
            }

            // Update weathering/kitbashing flags
            if (command.IsWeathered.HasValue)
                rollingStock.SetWeathering(command.IsWeathered.Value);
            // Like IsWeathered, the flag changes only when the command has a value.
            if (command.IsKitBashed.HasValue)
                rollingStock.SetKitbashed(command.IsKitBashed.Value);

            // Apply the default post-sale action when supplied; an omitted one keeps the stored
            // value. QR visibility only changes when provided.
            if (command.DefaultPostSaleAction.HasValue)
                rollingStock.SetDefaultPostSaleAction(command.DefaultPostSaleAction);
            // QR visibility is changed only when IsPublicQr has a value.
            if (command.IsPublicQr.HasValue)
                rollingStock.SetQrCodePublicVisibility(command.IsPublicQr.Value);

            // Handle status changes
            if (command.Status.HasValue || command.IsDraft.HasValue)
            {
                // Promotion needs Status Active and IsDraft false together; an IsDraft of null
                // does not match. Active with IsDraft null on an archived item unarchives it; on
                // any other item it does nothing. IsDraft alone, or other Status values, changes
                // nothing.
                if (command.Status == RollingStockStatus.Active && command.IsDraft == false)
                {
                    // This branch is checked first, so an archived item with Status Active and
                    // IsDraft false is promoted rather than unarchived.
                    rollingStock.PromoteToActive();
                    _logger.LogInformation("Promoted draft rolling stock {RollingStockId} to active", rollingStock.Id);
                }
                else if (command.Status == RollingStockStatus.Archived)
                {
                    // Archived wins whatever IsDraft says.
                    rollingStock.Archive();
                    _logger.LogInformation("Archived rolling stock {RollingStockId}", rollingStock.Id);
                }
                else if (command.Status == RollingStockStatus.Active && rollingStock.Status == RollingStockStatus.Archived)
                {
                    // Reached only when the stored status is Archived and no promotion was
                    // requested.
                    rollingStock.Unarchive();
                    _logger.LogInformation("Unarchived rolling stock {RollingStockId}", rollingStock.Id);
                }
            }

            // Save changes
            await _unitOfWork.CommitAsync(cancellationToken);

            // Update the physics cache (best effort — a physics failure
            // must never revert an otherwise successful edit).
            try
            {
                // Runs after CommitAsync, so a failure cannot undo the saved edit. The catch also
                // absorbs cancellation here, and execution continues to the activity log.
                await _physicsPrecompute.RecomputeIfStaleAsync(rollingStock.Id, cancellationToken);
            }
            catch (Exception physicsException)
            {
                // Logged as a warning only; the method still reports success.
                _logger.LogWarning(physicsException,
                    "Physics recompute failed for updated rolling stock {RollingStockId} (edit unaffected)", rollingStock.Id);
            }

            // Log the activity
            await _activityLogService.LogAssetUpdatedAsync(
                _currentUserService.UserId,
                organizationId,
                "RollingStock",
                rollingStock.Id,
                $"Updated {rollingStock.ReportingMark} {rollingStock.RoadNumber}".Trim(),
                cancellationToken: cancellationToken);

            // Return the updated rolling stock DTO
            var rollingStockDto = _mapper.Map<RollingStockDto>(rollingStock);

            // Reached only after the commit, the activity log and the mapping have all succeeded.
            _logger.LogInformation("Rolling stock updated successfully: {RollingStockId}", rollingStock.Id);
            return Result<RollingStockDto>.Success(rollingStockDto);
        }
        catch (Exception ex)
        {
            // Catches everything outside the physics step, including exceptions from the activity
            // log or mapping after CommitAsync has already saved. In that case the caller receives
            // a failure for an edit that was saved.
            _logger.LogError(ex, "Error updating rolling stock: {RollingStockId}", command.Id);
            // The caller gets a generic message; the exception detail stays in the log.
            return Result<RollingStockDto>.Failure("An error occurred while updating the rolling stock item");
        }
    }

    // Helper methods to check for actual changes
    private static bool HasBasicInfoChanges(UpdateRollingStockCommand command) =>
        command.ReportingMark != null ||
        command.RoadName != null ||
        command.RoadNumber != null ||
        command.Type != null ||
        command.Scale != null;
    /// <summary>
    /// String fields count as supplied when non-null, so an empty string triggers the group.
    /// YearManufactured is tested with HasValue.
    /// </summary>
    private static bool HasTechnicalSpecChanges(UpdateRollingStockCommand command) =>
        command.Manufacturer != null || command.ModelNumber != null ||
        command.ManufacturerSku != null || command.YearManufactured.HasValue;
    /// <summary>
    /// Length, width, height and weight count as supplied whenever HasValue is true, whatever the
    /// amount; Color counts when non-null.
    /// </summary>
    private static bool HasPhysicalCharacteristicsChanges(UpdateRollingStockCommand command) =>
        command.Length.HasValue || command.Width.HasValue || command.Height.HasValue ||
        command.Weight.HasValue || command.Color != null;
    /// <summary>
    /// Also counts DecoderModel and DecoderManufacturer, which UpdateOperationalDetails never
    /// receives. A decoder-only command therefore re-applies the stored operational values.
    /// </summary>
    private static bool HasOperationalDetailsChanges(UpdateRollingStockCommand command) =>
        command.CouplerType != null || command.TruckType != null ||
        command.HasSound.HasValue || command.IsSoundEquipped.HasValue ||
        command.HasDcc.HasValue || command.DccAddress != null ||
        command.PowerType != null || command.DecoderBrand != null ||
        command.DecoderModel != null || command.DecoderManufacturer != null;
    /// <summary>
    /// Any one of price, date or seller is enough to rewrite all three, with omitted ones taken
    /// from the stored values.
    /// </summary>
    private static bool HasPurchaseInfoChanges(UpdateRollingStockCommand command) =>
        command.PurchasePrice.HasValue || command.PurchaseDate.HasValue || command.PurchaseFrom != null;
}
