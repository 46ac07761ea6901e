/*
 * Handles one photo upload for the current organization and user. It validates the command,
 * resolves the tenant and user, and checks that the target entity is owned by the tenant. It then
 * checks the photo quota, strips GPS data, and strips full EXIF data if the user's preferences ask
 * for it. The processed bytes go to storage, and a Photo row is saved with any identification
 * metadata serialized as JSON. Every failure, expected or thrown, comes back as an
 * UploadPhotoResult with Success false rather than as an exception, so callers only inspect the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.DTOs.Photos;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Photos;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Photos
{
    /// <summary>
    /// Handler for UploadPhotoCommand
    /// Validates file, checks subscription quota, uploads to storage, and creates Photo record
    /// </summary>
    public class UploadPhotoCommandHandler : ICommandHandler<UploadPhotoCommand, UploadPhotoResult>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IMapper _mapper;
        private readonly IValidator<UploadPhotoCommand> _validator;
        private readonly ITenantService _tenantService;
        private readonly ICurrentUserService _currentUserService;
        private readonly IStorageService _storageService;
        /// <summary>
        /// Answers whether one more photo of a given byte size may be added to a specific entity
        /// under the organization's plan.
        /// </summary>
        private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
        /// <summary>
        /// Used only to read the uploader's photo preferences, which decide whether full EXIF
        /// stripping runs.
        /// </summary>
        private readonly IQueryDispatcher _queryDispatcher;
        /// <summary>
        /// When this is null, the bytes are uploaded exactly as received, with no GPS or EXIF
        /// stripping.
        /// </summary>
        private readonly IExifStrippingService _exifStrippingService;
        private readonly ILogger<UploadPhotoCommandHandler> _logger;

        public UploadPhotoCommandHandler(
            IUnitOfWork unitOfWork,
            IMapper mapper,
            IValidator<UploadPhotoCommand> validator,
            ITenantService tenantService,
            ICurrentUserService currentUserService,
            IStorageService storageService,
            ISubscriptionEnforcementService subscriptionEnforcement,
            IQueryDispatcher queryDispatcher,
            IExifStrippingService exifStrippingService,
            ILogger<UploadPhotoCommandHandler> logger)
        {
            _unitOfWork = unitOfWork;
            _mapper = mapper;
            _validator = validator;
            _tenantService = tenantService;
            _currentUserService = currentUserService;
            _storageService = storageService;
            _subscriptionEnforcement = subscriptionEnforcement;
            _queryDispatcher = queryDispatcher;
            _exifStrippingService = exifStrippingService;
            _logger = logger;
        }

        /// <summary>
        /// Each step returns early on failure, so storage and the database are only touched after
        /// validation, tenant, user, ownership and quota checks have all passed.
        /// </summary>
        public async Task<UploadPhotoResult> HandleAsync(UploadPhotoCommand command, CancellationToken cancellationToken = default)
        {
            try
            {
                // 1. Validate command
                var validationResult = await _validator.ValidateAsync(command, cancellationToken);
                // Validation messages are joined with "; ", so two failures read as "Validation
                // failed: File is empty; Invalid Purpose value".
                if (!validationResult.IsValid)
                {
                    var errors = string.Join("; ", validationResult.Errors.Select(e => e.ErrorMessage));
                    return new UploadPhotoResult
                    {
                        Success = false,
                        ErrorMessage = $"Validation failed: {errors}"
                    };
                }

                // 2. Get current organization context
                var organizationId = _tenantService.GetCurrentTenantId();
                // An empty tenant id stops the upload before any tenant-scoped query runs.
                if (organizationId == Guid.Empty)
                {
                    return new UploadPhotoResult
                    {
                        Success = false,
                        ErrorMessage = "No organization context available"
                    };
                }

                // Scopes the unit of work to the caller's organization before the ownership lookup
                // and the later insert use it.
                _unitOfWork.SetTenantId(organizationId);

                // Get current user ID for uploadedByUserId
                var currentUserId = _currentUserService.UserId;
                // An empty user id is logged with the authentication flag so the cause can be
                // traced, because the Photo record needs an uploader.
                if (currentUserId == Guid.Empty)
                {
                    _logger.LogError(
                        "Photo upload failed: UserId is empty. IsAuthenticated={IsAuth}, OrgId={OrgId}, EntityId={EntityId}, FileName={FileName}",
                        _currentUserService.IsAuthenticated, organizationId, command.EntityId, command.FileName);
                    return new UploadPhotoResult
                    {
                        Success = false,
                        ErrorMessage = "No user context available. Please refresh the page and try again."
                    };
                }

                // 3. Validate parent entity exists and belongs to caller's organization
                if (!await VerifyEntityExistsAsync(command.EntityId, command.EntityType, organizationId, cancellationToken))
                {
                    return new UploadPhotoResult
                    {
                        Success = false,
                        ErrorMessage = "Target entity not found or does not belong to your organization"
                    };
                }

                // 4. Check subscription quota for this specific entity (per-listing, per-tier limits)
                var quotaCheck = await _subscriptionEnforcement.CanUploadPhotosAsync(
                    organizationId, command.EntityId, 1, command.FileData.Length, cancellationToken);

                // A denial sets QuotaExceeded and passes through any suggested upgrade tier, which
                // lets callers tell a plan limit apart from other failures.
                if (!quotaCheck.IsAllowed)
                {
                    _logger.LogWarning(
                        "Photo upload quota limit reached for organization {OrganizationId}: {DenialReason}",
                        organizationId, quotaCheck.DenialReason);
                    return new UploadPhotoResult
                    {
                        Success = false,
                        ErrorMessage = quotaCheck.DenialReason ?? "You have reached your plan's photo limit",
                        QuotaExceeded = true,
                        SuggestedUpgradeTier = quotaCheck.SuggestedUpgradeTier
                    };
                }

                // 5. Strip GPS data from photo (MANDATORY - always on for all users)
                // GPS coordinates are removed for security
                // This prevents users from accidentally exposing location when sharing photos
                var photoData = command.FileData;
                // The original length is kept for logging; note that the quota check above and the
                // Photo file size below both use the unprocessed byte count, not the stripped one.
                var originalSize = command.FileData.Length;
                // GPS removal runs on every upload whenever the service is present, and full EXIF
                // removal is an extra pass on the already GPS-stripped bytes.
                if (_exifStrippingService != null)
                {
                    // Strip GPS data for all photos by default for security
                    // Users cannot opt-out of this security feature
                    using var gpsInputStream = new MemoryStream(command.FileData);
                    // The stripped result is a stream, so it is copied into a new buffer to give a
                    // byte array for storage.
                    using var gpsStrippedStream = await _exifStrippingService.StripGpsDataAsync(gpsInputStream);
                    using var gpsMs = new MemoryStream();
                    await gpsStrippedStream.CopyToAsync(gpsMs, cancellationToken);
                    photoData = gpsMs.ToArray();
                    
                    _logger.LogDebug("GPS data stripped from photo for security (mandatory)");

                    // Check if user has opted into full EXIF stripping (optional additional feature)
                    var preferences = await _queryDispatcher.DispatchAsync(
                        new GetUserPhotoPreferencesQuery { UserId = currentUserId },
                        cancellationToken);

                    // Full stripping is controlled by the uploader's own preferences, and
                    // PreserveDateTaken is passed through so the capture date can survive that
                    // pass.
                    if (preferences.StripExifData)
                    {
                        _logger.LogInformation(
                            "User {UserId} has opted into full EXIF stripping, processing photo...", currentUserId);

                        // Takes the GPS-stripped bytes as input, so the two passes chain rather
                        // than each starting from the original file.
                        using var inputStream = new MemoryStream(photoData);
                        using var strippedStream = await _exifStrippingService.StripExifDataAsync(
                            inputStream,
                            preserveDateTaken: preferences.PreserveDateTaken);

                        using var ms = new MemoryStream();
                        await strippedStream.CopyToAsync(ms, cancellationToken);
                        photoData = ms.ToArray();

                        _logger.LogInformation(
                            "Full EXIF stripped: Original size={OriginalSize}, New size={NewSize}, Preserved date={PreserveDate}",
                            originalSize, photoData.Length, preferences.PreserveDateTaken);
                    }
                }

                // 6. Upload file to storage
                var folder = $"organizations/{organizationId}/photos";
                // Files are stored under a per-organization folder, and the processed bytes are
                // the ones uploaded.
                var uploadResult = await _storageService.UploadFileAsync(
                    photoData,
                    command.FileName,
                    command.ContentType,
                    folder,
                    cancellationToken: cancellationToken);

                // If the storage upload fails, nothing is written to the database and the storage
                // error text is included in the message.
                if (!uploadResult.IsSuccess)
                {
                    return new UploadPhotoResult
                    {
                        Success = false,
                        ErrorMessage = $"Failed to upload file: {uploadResult.Error}"
                    };
                }

                // 7. Create Photo entity with identification metadata
                Photo photo;
                // Stays null when no identification system is given, so the Photo gets no
                // identification hint.
                string? identificationMetadataJson = null;

                // Build identification metadata JSON
                if (command.IdentificationSystem.HasValue)
                {
                    // The "System" key is always present and holds the enum member name; each
                    // branch below adds only the non-blank fields that belong to that system.
                    var metadata = new Dictionary<string, string>
                    {
                        { "System", command.IdentificationSystem.Value.ToString() }
                    };

                    // Add system-specific metadata
                    if (command.IdentificationSystem.Value == IdentificationSystem.ETRMS && !string.IsNullOrWhiteSpace(command.EuropeanVehicleNumber))
                    {
                        // For ETRMS, this key and the optional VKM and CountryCode are only added
                        // when a European vehicle number is given; without one, the JSON holds
                        // just the system name.
                        metadata["EVN"] = command.EuropeanVehicleNumber;
                        if (!string.IsNullOrWhiteSpace(command.VehicleKeeperMarking))
                            metadata["VKM"] = command.VehicleKeeperMarking;
                        if (!string.IsNullOrWhiteSpace(command.CountryCode))
                            metadata["CountryCode"] = command.CountryCode;
                    }
                    else if (command.IdentificationSystem.Value == IdentificationSystem.ChineseStandard)
                    {
                        if (!string.IsNullOrWhiteSpace(command.ChineseTypePrefix))
                            metadata["TypePrefix"] = command.ChineseTypePrefix;
                        if (!string.IsNullOrWhiteSpace(command.ChineseSerialNumber))
                            metadata["SerialNumber"] = command.ChineseSerialNumber;
                        if (!string.IsNullOrWhiteSpace(command.ChineseTypeName))
                            metadata["TypeName"] = command.ChineseTypeName;
                    }
                    else if (command.IdentificationSystem.Value == IdentificationSystem.JapaneseStandard)
                    {
                        if (!string.IsNullOrWhiteSpace(command.JapaneseClassCode))
                            metadata["ClassCode"] = command.JapaneseClassCode;
                        if (!string.IsNullOrWhiteSpace(command.JapaneseSeriesNumber))
                            metadata["SeriesNumber"] = command.JapaneseSeriesNumber;
                        if (!string.IsNullOrWhiteSpace(command.JapaneseUnitNumber))
                            metadata["UnitNumber"] = command.JapaneseUnitNumber;
                    }
                    else if (command.IdentificationSystem.Value == IdentificationSystem.IndianRailways)
                    {
                        if (!string.IsNullOrWhiteSpace(command.IndianZonalCode))
                            metadata["ZonalCode"] = command.IndianZonalCode;
                        if (!string.IsNullOrWhiteSpace(command.IndianSerialNumber))
                            metadata["SerialNumber"] = command.IndianSerialNumber;
                        if (!string.IsNullOrWhiteSpace(command.IndianClassCode))
                            metadata["ClassCode"] = command.IndianClassCode;
                    }
                    else if (command.IdentificationSystem.Value == IdentificationSystem.OSJD && !string.IsNullOrWhiteSpace(command.OsjdCode))
                    {
                        // For OSJD with no code, the metadata is only {"System":"OSJD"}.
                        metadata["OsjdCode"] = command.OsjdCode;
                    }
                    else if (command.IdentificationSystem.Value == IdentificationSystem.AARMark)
                    {
                        if (!string.IsNullOrWhiteSpace(command.AustralianOperatorCode))
                            metadata["OperatorCode"] = command.AustralianOperatorCode;
                        if (!string.IsNullOrWhiteSpace(command.AustralianClassNumber))
                            metadata["ClassNumber"] = command.AustralianClassNumber;
                    }
                    else if (command.IdentificationSystem.Value == IdentificationSystem.UIC && !string.IsNullOrWhiteSpace(command.UniversalRailVehicleId))
                    {
                        // As with ETRMS and OSJD, the UIC branch is skipped when its identifier is
                        // blank, leaving only the system name.
                        metadata["UniversalId"] = command.UniversalRailVehicleId;
                    }
                    else if (command.IdentificationSystem.Value == IdentificationSystem.Proprietary && !string.IsNullOrWhiteSpace(command.CustomIdentifier))
                    {
                        metadata["CustomId"] = command.CustomIdentifier;
                    }

                    // Serializes the flat string dictionary, for example
                    // {"System":"Proprietary","CustomId":"A12"} when a custom identifier "A12" is
                    // supplied.
                    identificationMetadataJson = System.Text.Json.JsonSerializer.Serialize(metadata);
                }

                // classificationVersion is 1 when a subject category or purpose was supplied and
                // null otherwise; every new photo starts queued for vision processing and not
                // flagged for review.
                photo = Photo.Create(
                    organizationId: organizationId,
                    entityId: command.EntityId,
                    entityType: command.EntityType,
                    storageUrl: uploadResult.Value.Url,
                    fileName: command.FileName,
                    contentType: command.ContentType,
                    fileSize: command.FileData.Length,
                    position: command.Position,
                    uploadedById: currentUserId,
                    displayOrder: command.DisplayOrder,
                    visionStatus: VisionProcessingStatus.Queued,
                    requiresReview: false,
                    subjectCategory: command.SubjectCategory,
                    subjectSubtype: command.SubjectSubtype,
                    purpose: command.Purpose,
                    manufacturerOriginal: command.ManufacturerOriginal,
                    manufacturerCanonical: command.ManufacturerCanonical,
                    conditionGrade: command.ConditionGrade,
                    classificationVersion: (command.SubjectCategory != null || command.Purpose != null) ? 1 : null,
                    identificationSystemHint: identificationMetadataJson,
                    uploadSource: command.UploadSource);

                // Update optional fields
                if (!string.IsNullOrEmpty(command.Caption))
                    photo.UpdateDetails(command.Position, command.DisplayOrder, command.Caption);

                // The upload result was checked for success above, so its value is used here; a
                // thumbnail URL is only set when storage returned one.
                if (!string.IsNullOrEmpty(uploadResult.Value!.ThumbnailUrl))
                    photo.SetThumbnailUrl(uploadResult.Value.ThumbnailUrl);

                // Queue for vision processing
                photo.SetVisionStatus(VisionProcessingStatus.Queued);
                // Sets the same vision status and review flag again after creation, just before
                // the entity is persisted.
                photo.SetRequiresReview(false);

                // 8. Add photo to repository and commit transaction
                await _unitOfWork.Photos.AddAsync(photo, cancellationToken);
                // The photo is only persisted once the storage upload has succeeded, so a saved
                // record always has a storage URL.
                await _unitOfWork.CommitAsync(cancellationToken);

                // 9. Return success result
                var photoDto = _mapper.Map<PhotoDto>(photo);

                _logger.LogInformation(
                    "Photo uploaded successfully: {PhotoId} for {EntityType} {EntityId}",
                    photo.Id, command.EntityType, command.EntityId);

                return new UploadPhotoResult
                {
                    Success = true,
                    Photo = photoDto,
                    PhotoId = photo.Id
                };
            }
            catch (Exception ex)
            {
                // Any exception thrown during the handler, including cancellation, is logged and
                // turned into a generic failure message, so internal details are not passed back
                // to the caller.
                _logger.LogError(ex, "Error uploading photo for {EntityType} {EntityId}", command.EntityType, command.EntityId);
                return new UploadPhotoResult
                {
                    Success = false,
                    ErrorMessage = "An error occurred while uploading the photo"
                };
            }
        }

        /// <summary>
        /// Only "RollingStock" (matched case-insensitively) gets an ownership lookup, and every
        /// other entity type is accepted without one.
        /// </summary>
        private Task<bool> VerifyEntityExistsAsync(Guid entityId, string entityType, Guid organizationId, CancellationToken cancellationToken)
        {
            if (entityType.Equals("RollingStock", StringComparison.OrdinalIgnoreCase))
            {
                return VerifyRollingStockOwnershipAsync(entityId, organizationId, cancellationToken);
            }

            return Task.FromResult(true);
        }

        private async Task<bool> VerifyRollingStockOwnershipAsync(Guid rollingStockId, Guid organizationId, CancellationToken cancellationToken)
        {
            // True only when the rolling stock exists and its OrganizationId matches the caller's
            // tenant, so an id owned by another organization is treated like a missing one.
            var rollingStock = await _unitOfWork.RollingStocks.SingleOrDefaultAsync(rs => rs.Id == rollingStockId, cancellationToken);
            return rollingStock != null && rollingStock.OrganizationId == organizationId;
        }
    }
}
