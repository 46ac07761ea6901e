using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Handler for processing a single batch catalog item.
/// Analyzes the photo with AI, updates the item status, and sends real-time notifications.
/// </summary>
public class ProcessBatchItemCommandHandler : ICommandHandler<ProcessBatchItemCommand, ProcessBatchItemResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IVisionService _visionService;
    private readonly IStorageService _storageService;
    private readonly IBatchCatalogNotificationService _notificationService;
    private readonly ITelegramNotificationService _telegramNotificationService;
    private readonly ILogger<ProcessBatchItemCommandHandler> _logger;

    public ProcessBatchItemCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IVisionService visionService,
        IStorageService storageService,
        IBatchCatalogNotificationService notificationService,
        ITelegramNotificationService telegramNotificationService,
        ILogger<ProcessBatchItemCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _visionService = visionService;
        _storageService = storageService;
        _notificationService = notificationService;
        _telegramNotificationService = telegramNotificationService;
        _logger = logger;
    }

    public async Task<ProcessBatchItemResult> HandleAsync(ProcessBatchItemCommand command, CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        _logger.LogInformation("DIAG: ProcessBatchItemCommandHandler.HandleAsync STARTED for item {ItemId} from thread {ThreadId}",
            command.ItemId, Environment.CurrentManagedThreadId);

        try
        {
            // An explicit organization on the command wins over the ambient tenant. Background
            // runs have no request context to supply one.
            var organizationId = command.OrganizationId != Guid.Empty
                ? command.OrganizationId
                : _tenantService.GetCurrentTenantId();

            // Without an organization, every later query filter would match nothing, so the method
            // stops here.
            if (organizationId == Guid.Empty)
            {
                return ProcessBatchItemResult.Failed(command.ItemId, "No organization context available");
            }

            // Load the batch catalog item with related data
            // Use IgnoreQueryFilters to bypass organization filter for background jobs
            // Also bypass DeletedAt filter explicitly in case the global filter has issues
            var item = await _context.BatchCatalogItems
                .IgnoreQueryFilters()
                .Include(i => i.BatchCatalogJob)
                .FirstOrDefaultAsync(i => i.Id == command.ItemId && i.OrganizationId == organizationId && i.DeletedAt == null, cancellationToken);

            if (item == null)
            {
                return ProcessBatchItemResult.Failed(command.ItemId, "Batch catalog item not found");
            }

            // A completed item is handled again only when ForceReprocess is set. A reprocess
            // creates a new draft asset, because no earlier draft is reused.
            if (item.Status == BatchCatalogItemStatus.Completed && !command.ForceReprocess)
            {
                return ProcessBatchItemResult.Failed(command.ItemId, "Item has already been processed");
            }

            // A skipped item is rejected even when ForceReprocess is set.
            if (item.Status == BatchCatalogItemStatus.Skipped)
            {
                return ProcessBatchItemResult.Failed(command.ItemId, "Item was skipped and cannot be processed");
            }

            if (!item.PhotoId.HasValue)
            {
                return ProcessBatchItemResult.Failed(command.ItemId, "Item has no associated photo");
            }

            // Load the photo
            // Use IgnoreQueryFilters to bypass organization filter for background jobs
            var photo = await _context.Photos
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(p => p.Id == item.PhotoId.Value && p.DeletedAt == null, cancellationToken);

            if (photo == null)
            {
                return ProcessBatchItemResult.Failed(command.ItemId, "Associated photo not found");
            }

            // Mark as analyzing - must save BEFORE Vision API call so UI shows "Analyzing" state
            // Also transition job from Pending to Processing on first item
            _logger.LogInformation("DIAG: About to call StartAnalysis for item {ItemId}, current status: {Status}",
                command.ItemId, item.Status);
            item.StartAnalysis();

            // Transition job to Processing state on first item being analyzed
            var job = item.BatchCatalogJob;
            // Only a Pending job moves to Processing, so later items leave the job status as it
            // is.
            if (job != null && job.Status == BatchCatalogStatus.Pending)
            {
                job.StartProcessing();
            }

            // This save runs before the vision call, so the Analyzing state and the job's move to
            // Processing are stored even if the call later fails or hangs.
            await _context.SaveChangesAsync(cancellationToken);

            // Analyze the image with the Vision AI service
            // Uses a linked timeout: the shorter of 2 minutes or caller cancellation
            VisionAnalysisDto analysisDto;
            try
            {
                // The linked source ends when the caller cancels or after two minutes, whichever
                // comes first. It covers the download, the copy and the vision call.
                using var visionTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                visionTimeoutCts.CancelAfter(TimeSpan.FromMinutes(2));
                var visionCt = visionTimeoutCts.Token;

                _logger.LogInformation("Downloading image from storage: {StorageUrl}", photo.StorageUrl);

                // Download the image from storage
                var imageStream = await _storageService.DownloadFileAsync(photo.StorageUrl, visionCt);

                using var memoryStream = new MemoryStream();
                // The whole image is buffered because the vision input takes a byte array. Reading
                // the stream again is not needed.
                await imageStream.CopyToAsync(memoryStream, visionCt);
                var imageData = memoryStream.ToArray();

                // An empty download counts as a vision failure, so it goes through the retry path
                // like any other failure.
                if (imageData.Length == 0)
                {
                    throw new InvalidOperationException($"Downloaded image is empty: {photo.StorageUrl}");
                }

                _logger.LogInformation("Downloaded {Size} bytes, starting AI analysis", imageData.Length);
                _logger.LogInformation("Photo position: {Position}", photo.Position);

                // Analyze the image with position hints for better context
                // Calls the Vision AI provider directly with the downloaded data
                var imageWithMetadata = ImageWithMetadata.FromDataWithPosition(
                    imageData,
                    photo.FileName ?? "image.jpg",
                    photo.Position);

                analysisDto = await _visionService.AnalyzeMultipleImagesAsync(
                    new[] { imageWithMetadata },
                    visionCt);

                if (analysisDto == null)
                {
                    throw new InvalidOperationException("Vision analysis returned null");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Vision analysis failed for item {ItemId}", command.ItemId);

                // The retry count is stored on the item, so the limit of three counts across
                // calls, not within one. At the third failed call the item becomes Failed; before
                // that, only the count and the message change.
                item.IncrementRetry();

                if (item.RetryCount >= 3)
                {
                    item.MarkFailed($"Vision analysis failed after {item.RetryCount} attempts: {ex.Message}");
                }

                // This save uses the caller's token. If the caller cancelled, the incremented
                // retry count may never be stored.
                await _context.SaveChangesAsync(cancellationToken);

                return ProcessBatchItemResult.Failed(command.ItemId, $"Vision analysis failed: {ex.Message}");
            }

            // Convert DTO to VisionAnalysisResult for processing
            var analysisResult = ConvertDtoToResult(analysisDto);

            // Extract results from the analysis (handle both naming conventions from GPT-4o prompts)
            var extractedData = analysisResult.ExtractedData;
            // Confidence has already been scaled to 0–1 in ConvertDtoToResult. 0.5 is used only
            // when the key is missing, which cannot happen for dictionaries built there.
            var confidence = GetDecimalFromExtracted(extractedData, "confidence") ?? 0.5m;
            // When the DTO carries no cost estimate, 0.01 is charged to the job.
            var cost = analysisResult.Metadata.EstimatedCostUsd ?? 0.01m;

            // The downstream item/duplicate logic still reads lowercase keys from the
            // raw extractedData dictionary. Per-position extraction now feeds the DTO/entity
            // through VisionPersistenceMapper below; this dictionary path is item metadata only.
            var manufacturer = GetStringFromExtracted(extractedData, "manufacturer") ?? GetStringFromExtracted(extractedData, "modelManufacturer");
            // Each field has fallbacks for a second key name. The first non-null value wins, so
            // "manufacturer" takes priority over "modelManufacturer".
            var modelNumber = GetStringFromExtracted(extractedData, "modelNumber") ?? GetStringFromExtracted(extractedData, "modelType");
            var roadName = GetStringFromExtracted(extractedData, "roadName") ?? GetStringFromExtracted(extractedData, "railroadOperatorName");
            var roadNumber = GetStringFromExtracted(extractedData, "roadNumber");
            // The type field and the equipment-type fallback below read the same "equipmentType"
            // key when "type" is missing.
            var type = GetStringFromExtracted(extractedData, "type") ?? GetStringFromExtracted(extractedData, "equipmentType");
            var scale = GetStringFromExtracted(extractedData, "scale");

            // Extract new AI-driven fields
            var aiReportingMark = GetStringFromExtracted(extractedData, "reportingMark");
            var categoryCode = GetStringFromExtracted(extractedData, "categoryCode");
            var subTypeCode = GetStringFromExtracted(extractedData, "subTypeCode");
            var equipmentType = GetStringFromExtracted(extractedData, "equipmentType");

            // Update item with analysis results
            item.SetAnalysisResults(
                confidence,
                manufacturer,
                modelNumber,
                roadName,
                roadNumber,
                type,
                scale);

            // Parse rolling stock type (legacy enum for backward compatibility)
            var rollingStockType = ParseRollingStockType(type);

            // Determine category and subtype - use AI-provided codes or fall back to lookup
            int? categoryId = null;
            int? subTypeId = null;
            string? typeOverride = null;
            string? subTypeOverride = null;

            // First try to look up by category code from AI
            if (!string.IsNullOrWhiteSpace(categoryCode))
            {
                // A matched category code gives an Id. An unmatched code is kept as free text in
                // typeOverride rather than thrown away.
                var category = await _context.RollingStockCategories
                    .FirstOrDefaultAsync(c => c.Code == categoryCode && c.IsActive, cancellationToken);
                if (category != null)
                {
                    categoryId = category.Id;
                }
                else
                {
                    // AI-provided code not found in DB - use as override
                    typeOverride = categoryCode;
                }
            }

            // Try to look up by subtype code from AI
            if (!string.IsNullOrWhiteSpace(subTypeCode))
            {
                // A matched subtype fills in the category only when no category was found by code.
                // An explicit category code always wins.
                var subType = await _context.RollingStockSubTypes
                    .FirstOrDefaultAsync(s => s.Code == subTypeCode && s.IsActive, cancellationToken);
                if (subType != null)
                {
                    subTypeId = subType.Id;
                    // If we found subtype but no category, get category from subtype
                    if (categoryId == null)
                    {
                        categoryId = subType.CategoryId;
                    }
                }
                else
                {
                    // AI-provided code not found in DB - use as override
                    subTypeOverride = subTypeCode;
                }
            }

            // Fall back to equipment type lookup if category still not found
            if (categoryId == null && !string.IsNullOrWhiteSpace(equipmentType))
            {
                // The last fallback is a substring match on the category name. The first active
                // match is used, which may be any of several.
                var category = await _context.RollingStockCategories
                    .FirstOrDefaultAsync(c => c.Name.Contains(equipmentType) && c.IsActive, cancellationToken);
                if (category != null)
                {
                    categoryId = category.Id;
                }
            }

            // Determine reporting mark - use AI-extracted or default to "UNKN"
            var reportingMark = !string.IsNullOrWhiteSpace(aiReportingMark)
                ? aiReportingMark.ToUpperInvariant()
                : "UNKN";

            // Apply default road name and road number for unidentified equipment
            string effectiveRoadName;
            string? effectiveRoadNumber;
            // Either value alone is enough to keep the detected identity. A road number with no
            // road name gets the name "Unknown" but keeps its own number.
            if (!string.IsNullOrWhiteSpace(roadName) || !string.IsNullOrWhiteSpace(roadNumber))
            {
                effectiveRoadName = roadName ?? "Unknown";
                effectiveRoadNumber = roadNumber;
            }
            else
            {
                // Assign unique sequence number for unknowns
                var nextUnknownSequence = await GetNextUnknownSequenceNumberAsync(organizationId, cancellationToken);
                effectiveRoadName = "Unknown";
                // With D5 padding, a sequence value of 42 becomes "00042". Values above 99999
                // simply grow longer.
                effectiveRoadNumber = nextUnknownSequence.ToString("D5"); // e.g., "00001", "00042"
            }

            // DUPLICATION DETECTION & SEQUENCING
            Domain.Entities.RollingStock? existingInventoryMatch = null;
            Domain.Entities.RollingStock? existingDraftMatch = null;
            decimal duplicateConfidence = 0;

            // Duplicate checks need a real reporting mark and a road number. Unknowns always have
            // a sequence number, but the "UNKN" mark excludes them.
            if (reportingMark != "UNKN" && !string.IsNullOrWhiteSpace(effectiveRoadNumber))
            {
                // 1. Check against CONFIRMED INVENTORY (RollingStocks where IsDraft = false)
                existingInventoryMatch = await _context.RollingStocks
                    .IgnoreQueryFilters() // Coordinator runs in background
                    .Where(r => r.OrganizationId == organizationId
                        && r.DeletedAt == null
                        && !r.IsDraft
                        && r.ReportingMark == reportingMark
                        && r.RoadNumber == effectiveRoadNumber
                        && r.Scale == (scale ?? "HO"))
                    .FirstOrDefaultAsync(cancellationToken);

                // A match in inventory takes priority, and the batch check is then skipped
                // completely.
                if (existingInventoryMatch != null)
                {
                    duplicateConfidence = 0.95m;

                    // Update current item to be a child of existing inventory
                    item.MarkAsPotentialDuplicateOf(existingInventoryMatch.Id, duplicateConfidence);

                    _logger.LogInformation("Duplicate detected: Item {ItemId} matches existing inventory {ExistingId} ({ReportingMark} {RoadNumber})",
                        command.ItemId, existingInventoryMatch.Id, reportingMark, effectiveRoadNumber);
                }
                else
                {
                    // 2. Check against DRAFTS FROM THIS BATCH (Items already analyzed in this run)
                    var priorItemInBatch = await _context.BatchCatalogItems
                        .IgnoreQueryFilters()
                        .Where(i => i.BatchCatalogJobId == item.BatchCatalogJobId
                            && i.Id != item.Id
                            && i.DeletedAt == null
                            && i.DraftAssetId != null
                            && i.DetectedRoadNumber == effectiveRoadNumber
                            && i.DetectedScale == (scale ?? "HO"))
                        .Include(i => i.DraftAsset)
                        .OrderBy(i => i.SequenceNumber)
                        .FirstOrDefaultAsync(cancellationToken);

                    // If the earliest item has a different mark, no match is made, even when a
                    // later item would match.
                    if (priorItemInBatch?.DraftAsset != null && priorItemInBatch.DraftAsset.ReportingMark == reportingMark)
                    {
                        existingDraftMatch = priorItemInBatch.DraftAsset;
                        duplicateConfidence = 0.90m;

                        // Link this item to the prior item's draft
                        item.MarkAsChildOf(priorItemInBatch.Id, duplicateConfidence);

                        // Mark the prior item as having duplicates
                        priorItemInBatch.MarkAsHavingDuplicates();

                        _logger.LogInformation("Within-batch duplicate: Item {ItemId} matches draft {DraftId} from item {ParentItemId} ({ReportingMark} {RoadNumber})",
                            command.ItemId, existingDraftMatch.Id, priorItemInBatch.Id, reportingMark, effectiveRoadNumber);
                    }
                }
            }

            // Create RollingStock draft asset
            // Note: Don't bypass organization context - the coordinator runs in background without HTTP context
            var draftAsset = Domain.Entities.RollingStock.Create(
                organizationId,
                reportingMark,
                effectiveRoadName,
                rollingStockType,
                scale ?? "HO", // Default to HO scale if not detected
                effectiveRoadNumber);

            // Set the detected properties on the draft
            draftAsset.UpdateTechnicalSpecs(manufacturer, modelNumber, manufacturerSku: null, yearManufactured: null);
            // The draft is always created, even for duplicates. Duplicates are linked rather than
            // dropped, and left for review.
            draftAsset.MarkAsDraft(); // Mark as draft for review
            draftAsset.SetVisionConfidence(confidence);

            // Populate typed Vision* fields from the per-position extraction (single path).
            if (analysisDto != null)
            {
                // The typed vision fields are filled from the DTO itself, not from the flattened
                // dictionary above.
                NorraTia.Application.Services.Vision.VisionPersistenceMapper.Apply(analysisDto, draftAsset);
            }

            // Apply classification
            if (categoryId != null || subTypeId != null)
            {
                draftAsset.SetClassification(categoryId, subTypeId);
            }

            // Apply classification overrides for codes not found in reference tables
            if (!string.IsNullOrWhiteSpace(typeOverride) || !string.IsNullOrWhiteSpace(subTypeOverride))
            {
                draftAsset.SetClassificationOverride(typeOverride, subTypeOverride);
            }

            // Link draft to existing asset if duplication was detected
            if (existingInventoryMatch != null)
            {
                // Inventory matches take priority over batch matches, in the same order as the
                // detection above.
                draftAsset.MarkAsDuplicate(existingInventoryMatch.Id);
                _logger.LogInformation("Linked draft {DraftId} as duplicate of existing inventory {ParentId}",
                    draftAsset.Id, existingInventoryMatch.Id);
            }
            else if (existingDraftMatch != null)
            {
                draftAsset.MarkAsDuplicate(existingDraftMatch.Id);
                // This draft is now a duplicate of another draft
                // Mark the parent draft as a parent (if not already)
                existingDraftMatch.MarkAsParent();
                _logger.LogInformation("Linked draft {DraftId} as duplicate of batch draft {ParentId}",
                    draftAsset.Id, existingDraftMatch.Id);
            }

            // Add draft asset to database
            _context.RollingStocks.Add(draftAsset);

            // Link item to draft
            Guid? draftAssetId = draftAsset.Id;
            // The draft's Id is read before saving. This assumes RollingStock.Create assigns it,
            // so the item, the log and the photo can all point to it within one save.
            item.SetDraftAsset(draftAssetId.Value);

            // Log vision analysis
            if (analysisDto != null)
            {
                var analysisLog = NorraTia.Application.Services.Vision.VisionAnalysisLogFactory.ForAnalysis(
                    analysisDto,
                    organizationId,
                    draftAssetId,
                    photo.Id,
                    "batch-catalog-v1",
                    cost,
                    (int)stopwatch.ElapsedMilliseconds);
                _context.VisionAnalysisLogs.Add(analysisLog);
            }

            // Update photo entity association - CRITICAL: Update Photo entity type/ID
            _logger.LogInformation("DIAG: BEFORE ReassignToEntity - Photo {PhotoId}: EntityType={EntityType}, EntityId={EntityId}",
                photo.Id, photo.EntityType, photo.EntityId);
            // The photo moves from the batch item to the new draft and becomes its primary image.
            // Both changes go in the same save as the draft.
            photo.ReassignToEntity(draftAsset.Id, "RollingStock");
            photo.SetAsPrimary();
            _logger.LogInformation("DIAG: AFTER ReassignToEntity - Photo {PhotoId}: EntityType={EntityType}, EntityId={EntityId}",
                photo.Id, photo.EntityType, photo.EntityId);

            // Mark item as completed
            _logger.LogInformation("DIAG: About to call MarkCompleted for item {ItemId}, DraftAssetId: {DraftAssetId}",
                command.ItemId, draftAssetId);
            item.MarkCompleted();

            // Update parent job progress
            if (job != null)
            {
                // Job progress and cost rise only on success. Failed attempts add neither count
                // nor cost.
                job.IncrementProcessedItems();
                job.AddCost(cost);
            }

            // Update the photo's vision analysis results
            photo.UpdateAnalysisResults(
                System.Text.Json.JsonSerializer.Serialize(analysisResult.ExtractedData),
                VisionProcessingStatus.Success,
                confidence,
                "batch-catalog-v1",
                AnalysisType.InitialScan);

            _logger.LogInformation("DIAG: BEFORE SaveChangesAsync - Photo {PhotoId}: EntityType={EntityType}, EntityId={EntityId}, VisionStatus={VisionStatus}",
                photo.Id, photo.EntityType, photo.EntityId, photo.VisionStatus);

            // Everything from the draft creation onward is stored together in this one save.
            // Nothing after it can undo it.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("DIAG: AFTER SaveChangesAsync - Photo {PhotoId}: EntityType={EntityType}, EntityId={EntityId}",
                photo.Id, photo.EntityType, photo.EntityId);

            stopwatch.Stop();

            _logger.LogInformation(
                "Processed batch item {ItemId} in {ElapsedMs}ms, confidence: {Confidence}, draft asset: {DraftAssetId}",
                command.ItemId, stopwatch.ElapsedMilliseconds, confidence, draftAssetId);

            var itemDto = MapItemToDto(item);

            // Send real-time notification via SignalR
            await _notificationService.NotifyItemCompletedAsync(item.BatchCatalogJobId, itemDto, cancellationToken);

            // Send Telegram notification for continuous scan mode
            if (job != null && job.Mode == CatalogMode.TelegramContinuousScan)
            {
                if (job.TelegramChatId.HasValue && draftAssetId.HasValue)
                {
                    try
                    {
                        // Telegram failures are logged and swallowed, so a failed chat message
                        // never turns a stored success into a failure.
                        await _telegramNotificationService.NotifyItemProcessedAsync(
                            job.TelegramChatId.Value,
                            itemDto,
                            draftAssetId.Value,
                            cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to send Telegram notification for item {ItemId}", command.ItemId);
                        // Don't fail the whole operation if Telegram notification fails
                    }
                }
            }

            return ProcessBatchItemResult.Succeeded(
                command.ItemId,
                itemDto,
                confidence,
                stopwatch.ElapsedMilliseconds,
                cost,
                draftAssetId);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            _logger.LogError(ex, "Failed to process batch item {ItemId}", command.ItemId);

            // Best-effort: ensure item is not left stuck in Analyzing state.
            // Use IgnoreQueryFilters + DeletedAt = null to bypass any filter issues that caused the original failure.
            try
            {
                // This is a new lookup with no cancellation token. The cleanup runs even when the
                // caller's token has already been cancelled.
                var stuckItem = await _context.BatchCatalogItems
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(i => i.Id == command.ItemId && i.DeletedAt == null);

                // Only items still in Analyzing are marked Failed. Items that failed before
                // StartAnalysis keep their earlier status.
                if (stuckItem != null && stuckItem.Status == BatchCatalogItemStatus.Analyzing)
                {
                    stuckItem.MarkFailed($"Processing failed: {ex.Message}");
                    // CancellationToken.None makes sure the cleanup save is not stopped by the
                    // same cancellation that may have caused the failure.
                    await _context.SaveChangesAsync(CancellationToken.None);
                    _logger.LogWarning("Marked stuck item {ItemId} as Failed after outer exception", command.ItemId);
                }
            }
            catch (Exception innerEx)
            {
                _logger.LogError(innerEx, "Failed to mark item {ItemId} as Failed after outer exception", command.ItemId);
            }

            return ProcessBatchItemResult.Failed(
                command.ItemId,
                $"An error occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Helper method to get string value from ExtractedData dictionary
    /// </summary>
    private static string? GetStringFromExtracted(Dictionary<string, object> data, string key)
    {
        if (data.TryGetValue(key, out var value))
        {
            return value?.ToString();
        }
        return null;
    }

    /// <summary>
    /// Helper method to get decimal value from ExtractedData dictionary
    /// </summary>
    private static decimal? GetDecimalFromExtracted(Dictionary<string, object> data, string key)
    {
        // Known numeric types are converted directly. Anything else goes through its string form
        // and is parsed with the current culture, and null is returned if that fails.
        if (data.TryGetValue(key, out var value))
        {
            if (value is decimal d) return d;
            if (value is double db) return (decimal)db;
            if (value is float f) return (decimal)f;
            if (value is int i) return i;
            if (decimal.TryParse(value?.ToString(), out var parsed)) return parsed;
        }
        return null;
    }

    /// <summary>
    /// Parses the type string to RollingStockType enum.
    /// Maps human-readable type names to enum values for database storage.
    /// </summary>
    /// <param name="typeString">Human-readable type (e.g., "Locomotive", "Freight Car", "Boxcar")</param>
    /// <returns>RollingStockType enum value, or Unknown (99) if not parseable</returns>
    private static RollingStockType ParseRollingStockType(string? typeString)
    {
        if (string.IsNullOrWhiteSpace(typeString))
            return RollingStockType.Unknown;

        // Spaces and hyphens are removed before matching, so "Freight Car" and "freight-car" both
        // map to FreightCar.
        var normalized = typeString.ToLowerInvariant().Replace(" ", "").Replace("-", "");

        return normalized switch
        {
            // Locomotive
            "locomotive" or "loco" or "engine" => RollingStockType.Locomotive,
            // Freight - handles boxcar, hopper, tanker, etc.
            "freightcar" or "boxcar" or "hopper" or "tanker" or "freight" or "gondola" or "flatcar" => RollingStockType.FreightCar,
            // Passenger
            "passengercar" or "passenger" or "coach" => RollingStockType.PassengerCar,
            // Caboose
            "caboose" => RollingStockType.Caboose,
            // Work/MOW
            "workcar" or "mow" or "maintenanceofway" => RollingStockType.WorkCar,
            // Unknown - either explicit or unrecognized
            _ => RollingStockType.Unknown
        };
    }

    /// <summary>
    /// This maps item state after MarkCompleted, so the status, timings and draft Id reflect this
    /// run.
    /// </summary>
    private static BatchCatalogItemDto MapItemToDto(Domain.Entities.BatchCatalogItem item)
    {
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
    /// Gets the next unused sequence number for "Unknown" roadNames (e.g., 00001, 00002).
    /// </summary>
    private async Task<int> GetNextUnknownSequenceNumberAsync(Guid organizationId, CancellationToken cancellationToken)
    {
        // Find the highest numeric roadNumber for "Unknown" roadName
        var maxNumber = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId &&
                       r.DeletedAt == null &&
                       r.RoadName == "Unknown" &&
                       r.RoadNumber != null)
            .Select(r => r.RoadNumber)
            .ToListAsync(cancellationToken);

        // Parse numbers and find max
        int maxValue = 0;
        // Road numbers that are not numeric, such as "ABC12", are ignored. If none parse, the
        // sequence starts at 1.
        foreach (var num in maxNumber)
        {
            if (int.TryParse(num, out var parsed) && parsed > maxValue)
            {
                maxValue = parsed;
            }
        }

        // Return next number
        return maxValue + 1;
    }

    /// <summary>
    /// Converts VisionAnalysisDto back to VisionAnalysisResult for processing.
    /// </summary>
    private static VisionAnalysisResult ConvertDtoToResult(VisionAnalysisDto dto)
    {
        // Convert the DTO fields to a Dictionary for VisionAnalysisResult
        var extractedData = new Dictionary<string, object>();

        // Standard equipment fields
        if (!string.IsNullOrWhiteSpace(dto.RoadName))
            extractedData["roadName"] = dto.RoadName;
        if (!string.IsNullOrWhiteSpace(dto.RoadNumber))
            extractedData["roadNumber"] = dto.RoadNumber;
        if (!string.IsNullOrWhiteSpace(dto.ReportingMark))
            extractedData["reportingMark"] = dto.ReportingMark;
        if (!string.IsNullOrWhiteSpace(dto.ModelType))
            extractedData["modelType"] = dto.ModelType;
        if (!string.IsNullOrWhiteSpace(dto.Manufacturer))
            extractedData["manufacturer"] = dto.Manufacturer;
        if (!string.IsNullOrWhiteSpace(dto.Scale))
            extractedData["scale"] = dto.Scale;
        if (!string.IsNullOrWhiteSpace(dto.Era))
            extractedData["era"] = dto.Era;
        if (!string.IsNullOrWhiteSpace(dto.AarType))
            extractedData["aarType"] = dto.AarType;
        if (!string.IsNullOrWhiteSpace(dto.Color))
            extractedData["color"] = dto.Color;
        if (!string.IsNullOrWhiteSpace(dto.Condition))
            extractedData["condition"] = dto.Condition;
        if (!string.IsNullOrWhiteSpace(dto.EquipmentType))
            extractedData["equipmentType"] = dto.EquipmentType;
        if (!string.IsNullOrWhiteSpace(dto.BuildDate))
            extractedData["buildDate"] = dto.BuildDate;

        // Identification fields
        if (!string.IsNullOrWhiteSpace(dto.IdentificationSystemType))
            extractedData["identificationSystemType"] = dto.IdentificationSystemType;
        if (!string.IsNullOrWhiteSpace(dto.RailroadOperatorName))
            extractedData["railroadOperatorName"] = dto.RailroadOperatorName;
        if (!string.IsNullOrWhiteSpace(dto.ModelManufacturer))
            extractedData["modelManufacturer"] = dto.ModelManufacturer;
        if (!string.IsNullOrWhiteSpace(dto.EraPeriod))
            extractedData["eraPeriod"] = dto.EraPeriod;
        if (!string.IsNullOrWhiteSpace(dto.ColorSchemeDescription))
            extractedData["colorSchemeDescription"] = dto.ColorSchemeDescription;
        if (!string.IsNullOrWhiteSpace(dto.ConditionAssessment))
            extractedData["conditionAssessment"] = dto.ConditionAssessment;

        // European fields
        if (!string.IsNullOrWhiteSpace(dto.EuropeanVehicleNumber))
            extractedData["europeanVehicleNumber"] = dto.EuropeanVehicleNumber;
        if (!string.IsNullOrWhiteSpace(dto.VehicleKeeperMarking))
            extractedData["vehicleKeeperMarking"] = dto.VehicleKeeperMarking;
        if (!string.IsNullOrWhiteSpace(dto.CountryCode))
            extractedData["countryCode"] = dto.CountryCode;

        // Chinese fields
        if (!string.IsNullOrWhiteSpace(dto.ChineseTypePrefix))
            extractedData["chineseTypePrefix"] = dto.ChineseTypePrefix;
        if (!string.IsNullOrWhiteSpace(dto.ChineseSerialNumber))
            extractedData["chineseSerialNumber"] = dto.ChineseSerialNumber;
        if (!string.IsNullOrWhiteSpace(dto.ChineseTypeName))
            extractedData["chineseTypeName"] = dto.ChineseTypeName;

        // Japanese fields
        if (!string.IsNullOrWhiteSpace(dto.JapaneseClassCode))
            extractedData["japaneseClassCode"] = dto.JapaneseClassCode;
        if (!string.IsNullOrWhiteSpace(dto.JapaneseSeriesNumber))
            extractedData["japaneseSeriesNumber"] = dto.JapaneseSeriesNumber;
        if (!string.IsNullOrWhiteSpace(dto.JapaneseUnitNumber))
            extractedData["japaneseUnitNumber"] = dto.JapaneseUnitNumber;

        // Indian fields
        if (!string.IsNullOrWhiteSpace(dto.IndianZonalCode))
            extractedData["indianZonalCode"] = dto.IndianZonalCode;
        if (!string.IsNullOrWhiteSpace(dto.IndianSerialNumber))
            extractedData["indianSerialNumber"] = dto.IndianSerialNumber;
        if (!string.IsNullOrWhiteSpace(dto.IndianHindiAbbreviation))
            extractedData["indianHindiAbbreviation"] = dto.IndianHindiAbbreviation;

        // OSJD and Australian fields
        if (!string.IsNullOrWhiteSpace(dto.OsjdCode))
            extractedData["osjdCode"] = dto.OsjdCode;
        if (!string.IsNullOrWhiteSpace(dto.AustralianOperatorCode))
            extractedData["australianOperatorCode"] = dto.AustralianOperatorCode;
        if (!string.IsNullOrWhiteSpace(dto.AustralianClassNumber))
            extractedData["australianClassNumber"] = dto.AustralianClassNumber;

        // URVIS/IRYDA fields
        if (!string.IsNullOrWhiteSpace(dto.UrvisIdentifier))
            extractedData["urvisIdentifier"] = dto.UrvisIdentifier;
        if (!string.IsNullOrWhiteSpace(dto.CustomIdentifier))
            extractedData["customIdentifier"] = dto.CustomIdentifier;

        // Confidence - normalize to 0-1 range (AI may return 0-100)
        extractedData["confidence"] = dto.Confidence > 1m ? dto.Confidence / 100m : dto.Confidence;

        // The model version and image count are fixed values here, not read from the DTO.
        return new VisionAnalysisResult
        {
            ExtractedText = new List<string>(),
            DetectedObjects = new Dictionary<string, decimal>(),
            ExtractedData = extractedData,
            Description = dto.RawResponse, // Use raw response as description
            ConditionAssessment = dto.ConditionAssessment,
            DetectedIssues = dto.IdentifiedDefects ?? new List<string>(),
            Metadata = new AnalysisMetadata
            {
                ModelVersion = "gpt-4o",
                ProcessingTimeMs = dto.ProcessingTimeMs,
                ImageCount = 1, // This is per-image analysis
                AnalyzedAt = DateTime.UtcNow,
                InputTokens = dto.InputTokens,
                OutputTokens = dto.OutputTokens,
                TotalTokens = dto.TotalTokens,
                EstimatedCostUsd = dto.EstimatedCostUsd
            }
        };
    }
}
