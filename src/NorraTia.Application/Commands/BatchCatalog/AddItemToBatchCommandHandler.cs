/*
 * Adds one uploaded photo or video frame to an existing batch catalog job and queues it for later
 * analysis. HandleAsync checks, in order, the tenant and user context, the file, the job's
 * organization and status, and the item limit for the job's mode. It then uploads the bytes to
 * storage and builds a Photo and a BatchCatalogItem that point at each other. It advances the job
 * and writes everything with one SaveChangesAsync call. Every outcome, including an exception,
 * comes back as a Result rather than a throw, and the caller receives the item mapped through
 * MapItemToDto.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Handler for AddItemToBatchCommand.
/// Adds a single photo/frame to an existing batch job and processes it separately.
/// </summary>
public class AddItemToBatchCommandHandler 
    : ICommandHandler<AddItemToBatchCommand, Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>>
{
    /// <summary>
    /// The context only tracks the new entities and job changes until SaveChangesAsync runs, so
    /// nothing below is persisted before that call.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStorageService _storageService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<AddItemToBatchCommandHandler> _logger;
    
    // Maximum items per job based on mode
    private const int MaxItemsBatchMode = 200;
    /// <summary>
    /// GetMaxItems compares these caps with job.TotalItems before each add.
    /// </summary>
    private const int MaxItemsRapidMode = 100;

    public AddItemToBatchCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        IStorageService storageService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<AddItemToBatchCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _storageService = storageService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    /// <summary>
    /// The checks run before any storage or database write. A request rejected by validation, job
    /// status or the item cap therefore leaves no file in storage and no rows behind.
    /// </summary>
    public async Task<Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>> HandleAsync(
        AddItemToBatchCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Guid.Empty is taken to mean no tenant is resolved for the current request.
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("No organization context available");
            }
            
            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("No user context available");
            }
            
            // Validate file
            if (command.FileData == null || command.FileData.Length == 0)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("File data is required");
            }
            
            // A name made only of spaces is rejected along with null or empty, because the name is
            // passed to both the storage upload and the item.
            if (string.IsNullOrWhiteSpace(command.FileName))
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("File name is required");
            }
            
            // Load job
            var job = await _context.BatchCatalogJobs
                .FirstOrDefaultAsync(j => j.Id == command.JobId 
                    && j.OrganizationId == organizationId 
                    && j.DeletedAt == null, 
                    cancellationToken);
            
            // The query filters on the caller's organization and skips soft-deleted jobs. A job
            // that belongs to another organization therefore gets the same "not found" answer as a
            // missing one.
            if (job == null)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("Batch catalog job not found");
            }
            
            // Check if job can accept more items
            if (job.Status == BatchCatalogStatus.Completed)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("Cannot add items to a completed job");
            }
            
            // Only Completed, Cancelled and Failed jobs are refused. Draft and every other status
            // fall through and can still accept items.
            if (job.Status == BatchCatalogStatus.Cancelled)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("Cannot add items to a cancelled job");
            }
            
            if (job.Status == BatchCatalogStatus.Failed)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("Cannot add items to a failed job");
            }
            
            // Check max items based on mode
            var maxItems = GetMaxItems(job.Mode);
            // The cap is checked against the count before this item is added. For example, a
            // RapidTripmanCapture job holding 99 items accepts one more and reaches 100, after
            // which every further add is refused.
            if (job.TotalItems >= maxItems)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure(
                    $"This batch job has reached its maximum of {maxItems} items.");
            }
            
            // Assign sequence number
            var sequenceNumber = command.SequenceNumber ?? (job.TotalItems + 1);
            
            // Upload to storage
            var itemId = Guid.NewGuid();
            // With no SequenceNumber in the command, a job holding 4 items gives this item
            // sequence 5. The storage folder is keyed by job Id and this fresh Guid, so a repeated
            // upload of the same file name goes to a new folder.
            var storagePath = $"batch-catalog/{job.Id}/{itemId}";
            
            var uploadResult = await _storageService.UploadFileAsync(
                command.FileData,
                command.FileName,
                command.ContentType,
                storagePath,
                cancellationToken: cancellationToken);
            
            // A successful Result with a null Value is treated as a failure too, because the Url
            // read on the next line would not exist.
            if (!uploadResult.IsSuccess || uploadResult.Value == null)
            {
                return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure("Failed to upload file: " + uploadResult.Error);
            }
            
            // The URL returned by storage is the one the Photo entity records.
            var signedUrl = uploadResult.Value.Url;
            
            // Create a preliminary item so the photo can reference its ID
            var item = command.FrameNumber.HasValue && command.VideoTimestampSeconds.HasValue
                ? BatchCatalogItem.CreateForVideoFrame(
                    organizationId,
                    job.Id,
                    Guid.Empty,
                    command.FrameNumber.Value,
                    command.VideoTimestampSeconds.Value,
                    command.FileName,
                    command.FileData.Length)
                : BatchCatalogItem.CreateForPhoto(
                    organizationId,
                    job.Id,
                    Guid.Empty,
                    sequenceNumber,
                    command.FileName,
                    command.FileData.Length);
            
            // This first item only supplies an Id for Photo.Create. It is replaced below and never
            // added to the context.
            item.CreatedBy = userId.ToString();
            
            // Create Photo entity
            var photo = Photo.Create(
                organizationId,
                item.Id,
                nameof(BatchCatalogItem),
                signedUrl,
                command.FileName,
                command.ContentType,
                command.FileData.Length,
                command.Position,
                userId,
                0,
                VisionProcessingStatus.NotSubmitted,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                PhotoUploadSource.BatchCatalog);
            
            // Set batch catalog job link
            photo.SetBatchCatalogJob(job.Id);
            
            // The Photo is tracked before the item exists, so its Id is available to build the
            // item that is actually saved.
            _context.Photos.Add(photo);
            
            // Create batch catalog item
            item = command.FrameNumber.HasValue && command.VideoTimestampSeconds.HasValue
                ? BatchCatalogItem.CreateForVideoFrame(
                    organizationId,
                    job.Id,
                    photo.Id,
                    command.FrameNumber.Value,
                    command.VideoTimestampSeconds.Value,
                    command.FileName,
                    command.FileData.Length)
                : BatchCatalogItem.CreateForPhoto(
                    organizationId,
                    job.Id,
                    photo.Id,
                    sequenceNumber,
                    command.FileName,
                    command.FileData.Length);
            
            // Video frames are chosen only when both FrameNumber and VideoTimestampSeconds are
            // set. With only one of them, the item is created as a plain photo using
            // sequenceNumber.
            item.CreatedBy = userId.ToString();
            
            // Mark as uploaded (ready for processing by orchestrator)
            item.MarkUploaded();
            
            // Link the batch item back to its Photo
            photo.SetEntityId(item.Id);
            
            // Before this add, SetEntityId re-points the photo from the discarded first item to
            // the item being saved, so the two reference each other.
            _context.BatchCatalogItems.Add(item);
            
            // Transition job to Uploading if this is the first item
            if (job.Status == BatchCatalogStatus.Draft)
            {
                // Only a Draft job moves to uploading. A job already past Draft keeps its status,
                // and its item count is still incremented.
                job.StartUploading();
            }
            
            // Update total items count
            job.IncrementTotalItems();
            
            // The Photo, the item and the job's status and count are committed together in this
            // single call.
            await _context.SaveChangesAsync(cancellationToken);
            
            // No analysis starts here. The item is left uploaded for the orchestrator to pick up.
            _logger.LogInformation(
                "Added item {ItemId} (photo {PhotoId}) to batch job {JobId}, sequence {Sequence}. Item will be picked up by orchestrator for processing.",
                item.Id, photo.Id, job.Id, sequenceNumber);
            
            // Return the DTO directly
            var resultDto = MapItemToDto(item);
            // The DTO is built from the saved item, so it carries the item's Id, its PhotoId and
            // the status set by MarkUploaded.
            return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Success(resultDto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add item to batch job {JobId}", command.JobId);
            // Any exception in the method, cancellation included, is logged with the job Id and
            // returned as a failed Result that carries the exception message.
            return Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>.Failure($"An error occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the maximum items allowed for a job mode.
    /// </summary>
    private static int GetMaxItems(CatalogMode mode)
    {
        // A mode outside the two listed gets the batch-mode limit of 200.
        return mode switch
        {
            CatalogMode.BatchUpload => MaxItemsBatchMode,
            CatalogMode.RapidTripmanCapture => MaxItemsRapidMode,
            _ => MaxItemsBatchMode
        };
    }
    
    /// <summary>
    /// Maps domain entity to DTO.
    /// </summary>
    private static DTOs.BatchCatalog.BatchCatalogItemDto MapItemToDto(BatchCatalogItem item)
    {
        // Every field is copied from the entity except ProcessingDurationMs, which the item
        // computes with CalculateDurationMs.
        return new BatchCatalogItemDto
        {
            Id = item.Id,
            BatchCatalogJobId = item.BatchCatalogJobId,
            PhotoId = item.PhotoId,
            Status = item.Status,
            SequenceNumber = item.SequenceNumber,
            OriginalFileName = item.OriginalFileName,
            FileSizeBytes = item.FileSizeBytes,
            AiConfidence = item.AiConfidence,
            DetectedManufacturer = item.DetectedManufacturer,
            DetectedModelNumber = item.DetectedModelNumber,
            DetectedRoadName = item.DetectedRoadName,
            DetectedRoadNumber = item.DetectedRoadNumber,
            DetectedType = item.DetectedType,
            DetectedScale = item.DetectedScale,
            DraftAssetId = item.DraftAssetId,
            UploadedAt = item.UploadedAt,
            AnalysisStartedAt = item.AnalysisStartedAt,
            AnalysisCompletedAt = item.AnalysisCompletedAt,
            ProcessingDurationMs = item.CalculateDurationMs(),
            ErrorMessage = item.ErrorMessage,
            RetryCount = item.RetryCount,
            FrameNumber = item.FrameNumber,
            VideoTimestampSeconds = item.VideoTimestampSeconds
        };
    }
    
    /// <summary>
    /// Creates progress DTO from job entity.
    /// </summary>
    private static BatchJobProgressDto CreateProgressDto(BatchCatalogJob job)
    {
        // UploadedItems is what remains after processed and failed items: for example, 10 total, 6
        // processed and 1 failed give 3. ProcessingItems is fixed at 0, and no time estimate is
        // produced.
        return new BatchJobProgressDto
        {
            TotalItems = job.TotalItems,
            UploadedItems = job.TotalItems - job.ProcessedItems - job.FailedItems,
            ProcessingItems = 0,
            CompletedItems = job.ProcessedItems,
            FailedItems = job.FailedItems,
            ProgressPercent = job.CalculateProgress(),
            EstimatedSecondsRemaining = null
        };
    }
}
