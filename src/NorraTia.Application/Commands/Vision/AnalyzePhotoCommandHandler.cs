/*
 * Runs AI vision analysis for one uploaded photo and turns a confident result into an inventory
 * item. HandleAsync first checks the organization's analysis quota and marks the photo as
 * processing. It may gather other unlinked photos uploaded within five minutes and send them to
 * the vision service as one item, then stores the serialized result and a cost log on each photo.
 * At confidence 0.8 or more it either creates a RollingStock, which then gets a prototype match,
 * photo links and a duplicate check, or it updates the RollingStock the photo already points to.
 * All changes share one database context and are committed by later SaveChangesAsync calls, with
 * batch counters, progress notifications and domain events following the save. An exception that
 * escapes the main path marks the photo failed, counts a batch failure and becomes a failure
 * result instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Notifications;
using NorraTia.Application.Services;
using NorraTia.Application.Services.Vision;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Events.RollingStock;
using NorraTia.Domain.Events.Vision;
using NorraTia.SharedKernel;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraTia.Application.Commands.Vision;

using RollingStock = NorraTia.Domain.Entities.RollingStock;

/// <summary>
/// Handler for vision analysis of photos
/// Calls the vision service and updates photo analysis results
/// SMART WORKFLOW: Creates RollingStock from photos and detects duplicates
/// </summary>
public class AnalyzePhotoCommandHandler : ICommandHandler<AnalyzePhotoCommand, AnalyzePhotoResult>
{
    /// <summary>
    /// Shared EF Core context: every SaveChangesAsync here, including those inside
    /// CreateRollingStockFromVisionAsync and UpdateBatchProgressAsync, commits whatever is tracked
    /// at that moment, not only the entities that method touched.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IVisionService _visionService;
    private readonly IDuplicateDetectionService _duplicateDetectionService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly IProgressNotificationService? _progressNotificationService;
    private readonly ILogger<AnalyzePhotoCommandHandler> _logger;
    /// <summary>
    /// Resolves optional services at the point of use (cost, prototype matching, prototype
    /// research, event dispatch). Each resolves to null when unregistered, and every caller has a
    /// fallback for that case.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public AnalyzePhotoCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IVisionService visionService,
        IDuplicateDetectionService duplicateDetectionService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<AnalyzePhotoCommandHandler> logger,
        IServiceProvider serviceProvider)
    {
        _context = context;
        _tenantService = tenantService;
        _visionService = visionService;
        _duplicateDetectionService = duplicateDetectionService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
        _serviceProvider = serviceProvider;
        // Only the progress notification service is resolved eagerly. It stays null when
        // unregistered, and PublishPhotoProgressNotificationAsync then does nothing.
        _progressNotificationService = serviceProvider.GetService<IProgressNotificationService>();
    }

    /// <summary>
    /// Returns a result on every path rather than throwing. A quota denial or a missing photo gives
    /// an early failure, the main path gives success, and any exception reaching the outer catch
    /// becomes a Failure carrying the exception message.
    /// </summary>
    public async Task<AnalyzePhotoResult> HandleAsync(
        AnalyzePhotoCommand command,
        CancellationToken cancellationToken = default)
    {
        // Start time as a DateTime rather than a Stopwatch. Elapsed times below are UtcNow minus
        // this value, so they include the quota check, database reads and all vision calls.
        var stopwatch = DateTime.UtcNow;

        try
        {
            _logger.LogInformation(
                "Starting vision analysis for photo {PhotoId} in organization {OrganizationId}",
                command.PhotoId,
                command.OrganizationId);

            // Set tenant context
            _tenantService.SetCurrentTenant(command.OrganizationId);

            // QUOTA ENFORCEMENT: Check AI analysis limits before processing
            var quotaResult = await _subscriptionEnforcement.CanPerformAiAnalysisAsync(
                command.OrganizationId, cancellationToken);

            // A denied quota returns before the photo is loaded, so its status is unchanged and no
            // batch counter moves. The fallback text covers a null DenialReason.
            if (!quotaResult.IsAllowed)
            {
                _logger.LogWarning(
                    "AI analysis quota limit reached for organization {OrganizationId}: {DenialReason}",
                    command.OrganizationId,
                    quotaResult.DenialReason);

                return new AnalyzePhotoResult
                {
                    Success = false,
                    PhotoId = command.PhotoId,
                    ErrorMessage = quotaResult.DenialReason ?? "You have reached your plan's AI analysis limit",
                    QuotaExceeded = true,
                    SuggestedUpgradeTier = quotaResult.SuggestedUpgradeTier
                };
            }

            // Load photo from database
            var photo = await _context.Photos
                .FirstOrDefaultAsync(p => p.Id == command.PhotoId, cancellationToken);

            // A missing photo returns a plain failure without entering the catch block, so no
            // batch or notification update is made.
            if (photo == null)
            {
                _logger.LogWarning("Photo {PhotoId} not found", command.PhotoId);
                return AnalyzePhotoResult.Failure(command.PhotoId, "Photo not found");
            }

            // Update status to processing
            photo.SetVisionStatus(VisionProcessingStatus.Processing);
            // Persisted before the slow vision call. The catch block relies on this status and
            // switches the photo to Failed only while it is still Processing.
            await _context.SaveChangesAsync(cancellationToken);

            // =====================================================
            // SMART WORKFLOW: Detect related photos for grouping
            // =====================================================
            // Multi-photo uploads are linked via EntityType/EntityId
            // Only do smart grouping for true quick captures (unlinked photos)
            var isLinkedMultiPhotoUpload = !string.IsNullOrEmpty(photo.EntityType) && photo.EntityId != Guid.Empty;
            // For linked uploads the list holds just this photo. For unlinked ones it is replaced
            // by the grouping query, which normally includes the current photo itself: it is
            // unlinked, inside its own time window and now Processing.
            var relatedPhotos = new List<Photo>();

            if (isLinkedMultiPhotoUpload)
            {
                // Linked photo - analyze individually
                relatedPhotos.Add(photo);
                _logger.LogInformation(
                    "Photo {PhotoId} is linked to {EntityType} {EntityId} - skipping smart grouping",
                    command.PhotoId, photo.EntityType, photo.EntityId);
            }
            else
            {
                // Unlinked photo - try smart grouping
                relatedPhotos = await FindRelatedPhotosAsync(photo, cancellationToken);
            }

            // Assigned in both branches below. A null from either vision call falls through to the
            // throw after the branches.
            VisionAnalysisDto? analysisResult;
            // Overwritten after a successful analysis with the cost service's figure, or with 1.0
            // again when no cost service is registered. It feeds both analysis logs and the batch
            // counter.
            decimal syntheticCost = 1.0m; // default fallback

            // The extra !isLinkedMultiPhotoUpload is a second guard, since a linked photo's list
            // holds one entry anyway. Groups of exactly one, including an unlinked photo with no
            // neighbours, take the single-photo path.
            if (relatedPhotos.Count > 1 && !isLinkedMultiPhotoUpload)
            {
                // MULTIPLE PHOTOS DETECTED - Analyze together as one item WITH POSITION CONTEXT
                _logger.LogInformation(
                    "Detected {Count} related photos for smart grouping (photo {PhotoId}). Analyzing together WITH POSITION CONTEXT.",
                    relatedPhotos.Count,
                    command.PhotoId);

                // Each photo becomes an ImageWithMetadata, in CreatedAt order from the grouping
                // query. Position and FileName are passed alongside the stored URL, and no
                // thumbnail bytes are sent.
                var imagesWithMetadata = relatedPhotos.Select(p => new ImageWithMetadata(
                    p.StorageUrl,
                    p.Position, // Include position for context
                    p.FileName, // Include filename for position detection
                    null // No thumbnail bytes
                )).ToList();

                // One call covers the whole group, so the group yields a single analysis result
                // and, later, at most one RollingStock.
                analysisResult = await _visionService.AnalyzeMultipleImagesAsync(
                    imagesWithMetadata,
                    cancellationToken);

                // The result is serialized once and the same JSON is stored on every group member,
                // so all of them report identical analysis data.
                if (analysisResult != null)
                {
                    // Store results on all related photos
                    var json = JsonSerializer.Serialize(analysisResult);

                    // TRACK REAL COST (multi-photo path) - parity with single-photo path below.
                    foreach (var p in relatedPhotos)
                    {
                        // Marks every group member Completed, so neighbours that were still
                        // NotAnalyzed are finished by this run as well.
                        p.UpdateAnalysisResults(json, VisionProcessingStatus.Completed, null, null, null);

                        // Each photo gets its own log row carrying the same JSON, tokens and cost.
                        // A group of three photos therefore yields three logs with identical
                        // figures.
                        var analysisLog = VisionAnalysisLog.Create(
                            p.OrganizationId,
                            "auto-batch-multi-photo",
                            "Azure",
                            "gpt-4o");
                        analysisLog.PhotoId = p.Id;

                        // Prefers the reported total, otherwise adds input and output counts,
                        // treating a missing one as zero. Example: TotalTokens null, InputTokens
                        // 1200, OutputTokens 300 gives 1500.
                        var tokensUsed = analysisResult.TotalTokens
                            ?? ((analysisResult.InputTokens ?? 0) + (analysisResult.OutputTokens ?? 0));

                        // Resolved on each pass, with 1.0 when no cost service is registered.
                        // Confidence is the same for every member, so every pass computes the same
                        // value and syntheticCost ends as that value.
                        var costService = _serviceProvider.GetService<IVisionCostService>();
                        syntheticCost = costService?.CalculatePhotoCost(analysisResult.Confidence) ?? 1.0m;

                        analysisLog.MarkSuccess(
                            json,
                            tokensUsed,
                            syntheticCost,
                            analysisResult.ProcessingTimeMs);

                        // Only added to the context. The row is written by the next
                        // SaveChangesAsync, which may be the one inside
                        // CreateRollingStockFromVisionAsync.
                        _context.VisionAnalysisLogs.Add(analysisLog);
                        // Records the log's Id on the photo. The handled photo's value is what the
                        // result reports as VisionAnalysisLogId.
                        p.SetVisionAnalysisLog(analysisLog.Id);
                    }

                    _logger.LogInformation(
                        "Multi-photo analysis complete with confidence {Confidence} for {Count} photos",
                        analysisResult.Confidence,
                        relatedPhotos.Count);
                }
            }
            else
            {
                // SINGLE PHOTO - Analyze individually
                analysisResult = await _visionService.AnalyzeRollingStockImageAsync(
                    photo.StorageUrl,
                    cancellationToken);

                if (analysisResult != null)
                {
                    // Store results on photo
                    var serializedResults = JsonSerializer.Serialize(analysisResult);
                    // Single path: only the handled photo is updated, and its log is tagged
                    // differently from the group path.
                    photo.UpdateAnalysisResults(serializedResults, VisionProcessingStatus.Completed, null, null, null);

                    // TRACK REAL COST (vision-platform rollup)
                    var analysisLog = VisionAnalysisLog.Create(
                        photo.OrganizationId,
                        "auto-batch",
                        "Azure",
                        "gpt-4o");
                    analysisLog.PhotoId = photo.Id;

                    // Same token rule as the group path: the total if present, else input plus
                    // output with missing parts counted as zero.
                    var tokensUsed = analysisResult.TotalTokens
                        ?? ((analysisResult.InputTokens ?? 0) + (analysisResult.OutputTokens ?? 0));

                    var costService = _serviceProvider.GetService<IVisionCostService>();
                    // Same cost rule as the group path, falling back to 1.0 when no cost service
                    // is registered.
                    syntheticCost = costService?.CalculatePhotoCost(analysisResult.Confidence) ?? 1.0m;

                    analysisLog.MarkSuccess(
                        serializedResults,
                        tokensUsed,
                        syntheticCost,
                        0); // Processing time tracked at batch level

                    _context.VisionAnalysisLogs.Add(analysisLog);
                    photo.SetVisionAnalysisLog(analysisLog.Id);
                }
            }

            // Both vision paths converge here. Throwing on a null result hands the failure
            // bookkeeping (Failed status, batch failure count, notification) to the outer catch.
            if (analysisResult == null)
            {
                _logger.LogWarning("Vision analysis returned no results for photo {PhotoId}", command.PhotoId);
                throw new InvalidOperationException("Vision analysis returned no results");
            }

            // =====================================================
            // SMART WORKFLOW: Create RollingStock from vision analysis
            // =====================================================
            Guid? rollingStockId = null;
            // Outcome flags reported in the result. They stay false or null whenever no
            // RollingStock is created, including when creation throws and is caught below.
            bool createdNewRollingStock = false;
            bool linkedToPrototype = false;
            decimal? prototypeMatchConfidence = null;
            bool duplicateDetected = false;
            Guid? duplicateGroupId = null;

            // Only create RollingStock if confidence is high enough
            if (analysisResult.Confidence >= 0.8m)
            {
                // Check if the first photo is already linked to an existing RollingStock
                var relatedPhotosList = relatedPhotos.Count > 1 ? relatedPhotos : new List<Photo> { photo };
                // Below confidence 0.8 nothing in this block runs: at 0.79 the photo stays
                // Completed and the result is Success with no RollingStockId. Otherwise the item
                // is built from the group when there is one, else from the handled photo alone,
                // and the first entry decides between create and update.
                var existingEntityLink = relatedPhotosList.First();

                // Creates a new item unless the first photo already points at a RollingStock with
                // a non-empty id. A grouped first photo has an empty type or id by the grouping
                // filter, so groups always create. A photo linked to another entity type also
                // creates, and LinkPhotosToRollingStock then repoints it at the new item.
                if (existingEntityLink.EntityType != "RollingStock" || existingEntityLink.EntityId == Guid.Empty)
                {
                    _logger.LogInformation(
                        "Creating RollingStock from high-confidence ({Confidence}) vision analysis for photo {PhotoId}",
                        analysisResult.Confidence,
                        command.PhotoId);

                    // An exception from creation is logged and swallowed, leaving the flags unset
                    // so the photo still completes as a photo-only analysis. Anything already
                    // saved inside CreateRollingStockFromVisionAsync stays saved.
                    try
                    {
                        // CREATE ROLLINGSTOCK SYNCHRONOUSLY (Critical path for immediate UI feedback)
                        var (createdRollingStock, prototypeResult, duplicateResult) =
                            await CreateRollingStockFromVisionAsync(
                                command.OrganizationId,
                                analysisResult,
                                relatedPhotosList,
                                cancellationToken);

                        // Setting rollingStockId causes the second analysis log below to be
                        // written for this item.
                        rollingStockId = createdRollingStock.Id;
                        createdNewRollingStock = true;
                        linkedToPrototype = prototypeResult.Linked;
                        prototypeMatchConfidence = prototypeResult.Confidence;
                        duplicateDetected = duplicateResult.HasGroup;
                        duplicateGroupId = duplicateResult.GroupId;

                        _logger.LogInformation(
                            "✅ Created RollingStock {RollingStockId} from vision analysis - Linked {PhotoCount} photo(s)",
                            createdRollingStock.Id,
                            relatedPhotosList.Count);

                        // DISPATCH AUTO-VALUATION EVENT
                        await DispatchAutoValuationEventAsync(
                            createdRollingStock.Id,
                            command.OrganizationId,
                            command.PhotoId,
                            analysisResult,
                            cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            ex,
                            "Failed to create RollingStock from vision analysis for photo {PhotoId}. Continuing with photo-only analysis.",
                            command.PhotoId);
                    }
                }
                else
                {
                    // Update existing linked item
                    var existingRs = await _context.RollingStocks
                        .FirstOrDefaultAsync(rs => rs.Id == photo.EntityId, cancellationToken);

                    // Update path: a missing RollingStock row is skipped silently, leaving
                    // rollingStockId null so no second log is written. The lookup uses
                    // photo.EntityId, which equals the first entry's id because here the list
                    // holds only the handled photo.
                    if (existingRs != null)
                    {
                        // Scalar identifier columns are projected first, then the structured
                        // payload and confidence are stored, in the same order as on creation.
                        VisionPersistenceMapper.Apply(analysisResult, existingRs);
                        existingRs.SetVisionAnalysisResults(
                            analysisResult.ToVisionAnalysisResult(),
                            analysisResult.Confidence);

                        // rollingStockId is set but createdNewRollingStock stays false, so the
                        // result tells an update apart from a creation.
                        rollingStockId = existingRs.Id;
                        _logger.LogInformation(
                            "Updated existing RollingStock {RollingStockId} with vision analysis results",
                            existingRs.Id);
                    }
                }
            }

            // STORE VISION ANALYSIS LOG
            if (rollingStockId.HasValue)
            {
                // Milliseconds since the handler started, cast to int. This log ties the analysis
                // to the RollingStock as well as the photo.
                var visionProcessingTime = (int)(DateTime.UtcNow - stopwatch).TotalMilliseconds;

                var visionLog = VisionAnalysisLogFactory.ForAnalysis(
                    analysisResult,
                    command.OrganizationId,
                    rollingStockId.Value,
                    photo.Id,
                    costInCents: syntheticCost,
                    processingTimeMs: visionProcessingTime);

                // Only added. The save that follows commits it together with photo results, cost
                // logs, photo links and any update to an existing item, and batch progress is
                // updated only after that save.
                _context.VisionAnalysisLogs.Add(visionLog);
            }

            // Save all changes
            await _context.SaveChangesAsync(cancellationToken);

            // UPDATE BATCH PROGRESS if this photo is part of a batch
            await UpdateBatchProgressAsync(photo, syntheticCost, cancellationToken, failed: false);

            // Measured after the save and the batch update, so it is longer than the time written
            // into the second analysis log.
            var totalTime = DateTime.UtcNow - stopwatch;
            _logger.LogInformation(
                "Vision analysis completed for photo {PhotoId} with confidence {Confidence} in {Ms}ms",
                command.PhotoId,
                analysisResult.Confidence,
                (long)totalTime.TotalMilliseconds);

            // SEND PROGRESS NOTIFICATION (non-blocking)
            await PublishPhotoProgressNotificationAsync(
                command.OrganizationId,
                photo,
                status: "Completed",
                confidence: analysisResult.Confidence,
                rollingStockId: rollingStockId,
                createdRollingStock: createdNewRollingStock,
                errorMessage: null,
                cancellationToken);

            // RelatedPhotosCount is the grouping size, which is 1 for linked photos.
            // VisionAnalysisLogId is the handled photo's cost log, not the RollingStock log added
            // above.
            return new AnalyzePhotoResult
            {
                Success = true,
                PhotoId = photo.Id,
                RollingStockId = rollingStockId,
                Confidence = analysisResult.Confidence,
                VisionAnalysisLogId = photo.VisionAnalysisLogId,
                CreatedRollingStock = createdNewRollingStock,
                LinkedPrototype = linkedToPrototype,
                PrototypeMatchConfidence = prototypeMatchConfidence,
                DuplicateDetected = duplicateDetected,
                DuplicateGroupId = duplicateGroupId,
                RelatedPhotosCount = relatedPhotos.Count,
                ProcessingTimeMs = (long)totalTime.TotalMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Failure path. The bookkeeping is wrapped in its own try, so errors there are only
            // logged and the method still returns a failure result.
            _logger.LogError(ex, "Error processing vision analysis for photo {PhotoId}", command.PhotoId);

            // Record the failure on the batch and notify the frontend
            try
            {
                // Reloads the photo by id, because the exception may have been raised before or
                // after the photo was loaded above.
                var failedPhoto = await _context.Photos
                    .FirstOrDefaultAsync(p => p.Id == command.PhotoId, cancellationToken);
                // Only a photo still marked Processing is switched to Failed. A photo the main
                // path already saved as Completed keeps that status.
                if (failedPhoto != null && failedPhoto.VisionStatus == VisionProcessingStatus.Processing)
                {
                    failedPhoto.SetVisionStatus(VisionProcessingStatus.Failed);
                    await _context.SaveChangesAsync(cancellationToken);
                }

                // A failure is counted for any batch member that could be reloaded, and it adds
                // zero cost to the batch.
                if (failedPhoto?.VisionBatchId != null)
                {
                    await UpdateBatchProgressAsync(failedPhoto, 0m, cancellationToken, failed: true);
                }

                // Notify frontend of failure
                await PublishPhotoProgressNotificationAsync(
                    command.OrganizationId,
                    failedPhoto!,
                    status: "Failed",
                    confidence: null,
                    rollingStockId: null,
                    createdRollingStock: false,
                    errorMessage: ex.Message,
                    cancellationToken);
            }
            catch (Exception updateEx)
            {
                _logger.LogWarning(updateEx, "Failed to update batch state after photo failure {PhotoId}", command.PhotoId);
            }

            // Returns the exception message as the error, so a null vision result surfaces as
            // "Vision analysis returned no results".
            return AnalyzePhotoResult.Failure(command.PhotoId, ex.Message);
        }
    }

    /// <summary>
    /// Find ALL related photos uploaded recently (smart grouping)
    /// Photos within 5 minutes in the same org are considered one logical item
    /// This supports the natural workflow: upload all photos → system auto-groups
    /// </summary>
    private async Task<List<Photo>> FindRelatedPhotosAsync(
        Photo currentPhoto,
        CancellationToken cancellationToken)
    {
        // The window is ten minutes centred on this photo's CreatedAt: for a photo created at
        // 10:00:00, photos created from 09:55:00 to 10:05:00 inclusive qualify.
        var earliestTime = currentPhoto.CreatedAt.AddMinutes(-5);
        var latestTime = currentPhoto.CreatedAt.AddMinutes(5);

        // Candidates must share the organization, be unlinked (empty type or empty id) and still
        // be NotAnalyzed or Processing, so photos already analyzed by another run drop out.
        // Ordering by CreatedAt puts the earliest upload first, and that photo later becomes the
        // primary one.
        return await _context.Photos
            .Where(p =>
                p.OrganizationId == currentPhoto.OrganizationId &&
                p.CreatedAt >= earliestTime &&
                p.CreatedAt <= latestTime &&
                (string.IsNullOrEmpty(p.EntityType) || // Not already linked to an entity
                p.EntityId == Guid.Empty) &&
                (p.VisionStatus == VisionProcessingStatus.NotAnalyzed || p.VisionStatus == VisionProcessingStatus.Processing))
            .OrderBy(p => p.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Create RollingStock entity from vision analysis results
    /// This is the key integration that makes vision analysis create inventory items
    /// SMART WORKFLOW: Creates one RollingStock, links all related photos, detects duplicates
    /// </summary>
    private async Task<(RollingStock RollingStock, PrototypeResult Prototype, DuplicateResult Duplicate)>
        CreateRollingStockFromVisionAsync(
            Guid organizationId,
            VisionAnalysisDto analysisResult,
            List<Photo> photosToLink,
            CancellationToken cancellationToken)
    {
        // Extract data from AI analysis and map to PelvaVan's existing structure
        var roadName = analysisResult.RoadName ?? "Unknown";
        // Missing values get defaults: road name "Unknown", an empty reporting mark and scale
        // "HO". The road number may stay null.
        var reportingMark = analysisResult.ReportingMark ?? string.Empty;
        var roadNumber = analysisResult.RoadNumber;
        var scale = analysisResult.Scale ?? "HO";

        // Map AI-detected equipment type to RollingStockType enum
        var type = MapEquipmentTypeToRollingStockType(analysisResult.EquipmentType, analysisResult.AarType);

        // Create RollingStock entity using factory method
        var rollingStock = RollingStock.Create(
            organizationId: organizationId,
            reportingMark: reportingMark,
            roadName: roadName,
            type: type,
            scale: scale,
            roadNumber: roadNumber,
            introducedEra: RailroadEra.Unknown);  // Will be determined from prototype or user input

        // Apply technical specifications if available
        if (!string.IsNullOrEmpty(analysisResult.Manufacturer) || !string.IsNullOrEmpty(analysisResult.ModelType))
        {
            // Technical specs are written only when the analysis named a manufacturer or a model.
            // SKU and year are passed as null.
            rollingStock.UpdateTechnicalSpecs(
                manufacturer: analysisResult.Manufacturer,
                modelNumber: analysisResult.ModelType,
                manufacturerSku: null,
                yearManufactured: null);
        }

        // Project the extracted identifiers into the typed scalar columns
        VisionPersistenceMapper.Apply(analysisResult, rollingStock);

        // Store the structured equipment payload from the same DTO
        rollingStock.SetVisionAnalysisResults(
            analysisResult.ToVisionAnalysisResult(),
            analysisResult.Confidence);

        // Save RollingStock to database
        _context.RollingStocks.Add(rollingStock);
        // This save writes the new row before prototype matching and duplicate evaluation run. It
        // also commits everything else already tracked, such as photo results and cost logs added
        // by the handler.
        await _context.SaveChangesAsync(cancellationToken);

        // Check if this matches a known prototype
        var prototypeResult = await MatchPrototypeAsync(rollingStock, analysisResult, cancellationToken);

        // Link ALL related photos to this RollingStock (not just the first one)
        LinkPhotosToRollingStock(photosToLink, rollingStock.Id);

        // Prototype linking and photo linking happen after the save above and only change tracked
        // entities. They are written by the handler's main SaveChangesAsync.
        _logger.LogInformation(
            "✅ Created RollingStock {RollingStockId} from vision analysis: {RoadName} {RoadNumber} ({Scale} {Type})",
            rollingStock.Id,
            roadName,
            roadNumber ?? "(no number)",
            scale,
            type);

        // Check for duplicates (existing similar RollingStock)
        var duplicateResult = await DetectDuplicatesAsync(rollingStock.Id, cancellationToken);

        // Duplicate evaluation runs last, after the new row was saved. Both matching and duplicate
        // checks swallow their own errors, so the tuple always carries a prototype result and a
        // duplicate result.
        return (rollingStock, prototypeResult, duplicateResult);
    }

    /// <summary>
    /// Match RollingStock with museum-sourced prototype to enrich with historical data
    /// PRIORITY: AI-detected reporting mark → prototype lookup (NOT user input)
    /// Supports multi-system: AAR (American), UIC (European), Japanese Rails, Indian, Chinese, Australian, Russian
    /// If no prototype found, attempts live prototype research
    /// </summary>
    private async Task<PrototypeResult> MatchPrototypeAsync(
        RollingStock rollingStock,
        VisionAnalysisDto analysisResult,
        CancellationToken cancellationToken)
    {
        // Every failure becomes an unlinked result, so nothing here stops item creation.
        try
        {
            // Get IPrototypeMatchingService from service provider
            var prototypeService = _serviceProvider.GetService<IPrototypeMatchingService>();
            // Without the matching service or a non-blank AI reporting mark, no lookup is
            // attempted at all, not even live research.
            if (prototypeService == null || string.IsNullOrWhiteSpace(analysisResult.ReportingMark))
            {
                // Service not registered or no reporting mark
                return new PrototypeResult { Linked = false };
            }

            var reportingMark = analysisResult.ReportingMark;
            var roadNumber = analysisResult.RoadNumber;
            // The system name is upper-cased before the switch, so "uic" and "UIC" select the same
            // lookup. A null or unrecognised system falls back to the AAR lookup.
            var identificationSystem = analysisResult.IdentificationSystemType?.ToUpperInvariant();

            // Try to find prototype in museum data based on identification system
            PrototypeMatch? prototypeMatch = identificationSystem switch
            {
                "AAR" => await prototypeService.FindPrototypeByAarAsync(
                    reportingMark,
                    roadNumber,
                    analysisResult.ModelType,
                    cancellationToken),

                "UIC" or "TOPS" => !string.IsNullOrWhiteSpace(roadNumber)
                    ? await prototypeService.FindPrototypeByUicAsync(roadNumber, reportingMark, cancellationToken)
                    : null,

                "JNR" or "JR" => await MatchJapanesePrototypeAsync(
                    prototypeService,
                    identificationSystem,
                    analysisResult.ModelType,
                    roadNumber,
                    cancellationToken),

                "INDIAN RAILWAYS" => await MatchIndianPrototypeAsync(
                    prototypeService,
                    analysisResult.RoadName,
                    roadNumber,
                    analysisResult.ModelType,
                    cancellationToken),

                "CHINA RAILWAY" => await MatchChinesePrototypeAsync(
                    prototypeService,
                    roadNumber,
                    analysisResult.ModelType,
                    cancellationToken),

                "AUSTRALIAN" => await prototypeService.FindPrototypeByAustralianAsync(
                    reportingMark,
                    analysisResult.ModelType,
                    cancellationToken),

                "RUSSIAN" => !string.IsNullOrWhiteSpace(roadNumber)
                    ? await prototypeService.FindPrototypeByOsjdAsync(roadNumber, reportingMark, cancellationToken)
                    : null,

                _ => await prototypeService.FindPrototypeByAarAsync(
                    reportingMark,
                    roadNumber,
                    analysisResult.ModelType,
                    cancellationToken)
            };

            // Matches scoring below 70 are not linked: a score of 69 goes on to live research,
            // while 70 links.
            if (prototypeMatch != null && prototypeMatch.MatchConfidence >= 70)
            {
                // Link RollingStock to prototype - this enriches item with historical data
                rollingStock.LinkToPrototype(prototypeMatch.Id, prototypeMatch.MatchConfidence);

                _logger.LogInformation(
                    "🍃 Linked RollingStock {RollingStockId} to prototype {PrototypeId} ({MuseumSource}) with {Confidence}% confidence - System: {System}",
                    rollingStock.Id,
                    prototypeMatch.Id,
                    prototypeMatch.MuseumSource,
                    prototypeMatch.MatchConfidence,
                    identificationSystem ?? "Unknown");

                // Confidence is the prototype match score, which the handler reports as
                // PrototypeMatchConfidence.
                return new PrototypeResult
                {
                    Linked = true,
                    Confidence = prototypeMatch.MatchConfidence
                };
            }

            // No high-confidence match - try live research
            _logger.LogDebug(
                "No high-confidence prototype match found for {System} {ReportingMark} {RoadNumber}",
                identificationSystem ?? "Unknown",
                reportingMark,
                roadNumber ?? "(no number)");

            // ATTEMPT LIVE RESEARCH
            var researchResult = await TryLivePrototypeResearchAsync(
                reportingMark,
                roadNumber,
                cancellationToken);

            // Research data is returned with Linked false, so the handler reports no prototype
            // link for it.
            if (researchResult != null)
            {
                // Found prototype through live research
                return new PrototypeResult
                {
                    Linked = false, // Not in database, but found through research
                    ResearchData = researchResult
                };
            }

            return new PrototypeResult { Linked = false };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to match prototype for RollingStock {RollingStockId}. Continuing.",
                rollingStock.Id);
            return new PrototypeResult { Linked = false };
        }
    }

    /// <summary>
    /// Attempt live prototype research
    /// Used when reporting mark found in vision analysis but no matching prototype in database
    /// </summary>
    private async Task<Application.Services.PrototypeResearch.PrototypeResearchResult?> TryLivePrototypeResearchAsync(
        string reportingMark,
        string? roadNumber,
        CancellationToken cancellationToken)
    {
        try
        {
            var researchService = _serviceProvider
                .GetService<Application.Services.PrototypeResearch.IPrototypeResearchService>();

            // Research needs both a registered service and a road number. MatchPrototypeAsync has
            // already required a non-blank reporting mark.
            if (researchService == null || string.IsNullOrWhiteSpace(roadNumber))
            {
                return null;
            }

            _logger.LogDebug(
                "Attempting live prototype research for {Mark} {Number}",
                reportingMark,
                roadNumber);

            var result = await researchService.ResearchEquipmentAsync(
                reportingMark,
                roadNumber,
                cancellationToken);

            // Only successful results with a completeness score of at least 30 are kept. A score
            // of 29, or a failed result, gives null.
            if (result.Success && result.CompletenessScore >= 30)
            {
                _logger.LogInformation(
                    "🔍 Live prototype research found data for {Mark} {Number}: {RailroadName}, {EquipmentType}, {Completeness}% complete",
                    reportingMark,
                    roadNumber,
                    result.RailroadName,
                    result.EquipmentType,
                    result.CompletenessScore);

                return result;
            }

            return null;
        }
        catch (Exception ex)
        {
            // Research errors are logged at debug level only and treated as no data.
            _logger.LogDebug(
                ex,
                "Live prototype research failed for {Mark} {Number}",
                reportingMark,
                roadNumber);
            return null;
        }
    }

    /// <summary>
    /// Match Japanese character-based identification systems
    /// </summary>
    private async Task<PrototypeMatch?> MatchJapanesePrototypeAsync(
        IPrototypeMatchingService prototypeService,
        string? identificationSystem,
        string? modelType,
        string? roadNumber,
        CancellationToken cancellationToken)
    {
        // Japanese lookups work from the series number in the model type, not from the reporting
        // mark, so a blank model type means no lookup.
        if (string.IsNullOrWhiteSpace(modelType))
            return null;

        // Extract series number from model type (e.g., "500 Series" → "500")
        var seriesMatch = Regex.Match(modelType, @"(\d+)\s*Series", RegexOptions.IgnoreCase);
        if (!seriesMatch.Success)
            return null;

        // The regex takes the digits directly before "Series", ignoring case: "E5 series" gives
        // "5", while "Series 0" does not match and returns null.
        var seriesString = seriesMatch.Groups[1].Value;
        return await prototypeService.FindPrototypeByJapaneseAsync(
            identificationSystem,
            seriesString,
            roadNumber,
            cancellationToken);
    }

    /// <summary>
    /// Match Indian Railways numbering system
    /// </summary>
    private async Task<PrototypeMatch?> MatchIndianPrototypeAsync(
        IPrototypeMatchingService prototypeService,
        string? roadName,
        string? roadNumber,
        string? modelType,
        CancellationToken cancellationToken)
    {
        // Indian lookups need both a road number and a zonal code derived from the road name.
        // Either one missing means no lookup.
        if (string.IsNullOrWhiteSpace(roadNumber))
            return null;

        // Extract zonal code from road name (Central, Eastern, Northern, etc.)
        var zonalCode = ExtractIndianZonalCode(roadName);
        if (string.IsNullOrWhiteSpace(zonalCode))
            return null;

        return await prototypeService.FindPrototypeByIndianAsync(
            zonalCode,
            roadNumber,
            modelType,
            cancellationToken);
    }

    /// <summary>
    /// Match Chinese numbering system
    /// </summary>
    private async Task<PrototypeMatch?> MatchChinesePrototypeAsync(
        IPrototypeMatchingService prototypeService,
        string? roadNumber,
        string? modelType,
        CancellationToken cancellationToken)
    {
        // Chinese lookups parse the class code out of the road number, so a blank road number
        // means no lookup.
        if (string.IsNullOrWhiteSpace(roadNumber))
            return null;

        // Extract class code (e.g., "DF4 2535" → class "DF4", number "2535")
        var chineseMatch = Regex.Match(roadNumber, @"^([A-Z]+\d+)\s*(.+)");
        if (!chineseMatch.Success)
            return null;

        // The pattern is case-sensitive and anchored at the start: "DF4B 2535" gives class "DF4"
        // and number "B 2535", and a lowercase "df4 2535" does not match.
        var classCode = chineseMatch.Groups[1].Value;
        var number = chineseMatch.Groups[2].Value;

        return await prototypeService.FindPrototypeByChineseAsync(
            classCode,
            number,
            modelType,
            cancellationToken);
    }

    /// <summary>
    /// Detect if this RollingStock is similar to existing RollingStock (duplicate detection)
    /// </summary>
    private async Task<DuplicateResult> DetectDuplicatesAsync(
        Guid rollingStockId,
        CancellationToken cancellationToken)
    {
        try
        {
            // The duplicate service evaluates the new item's id. Only group membership and the
            // group id are passed back, and any error counts as no duplicate.
            var duplicateResult = await _duplicateDetectionService.EvaluateAsync(
                rollingStockId,
                cancellationToken);

            if (duplicateResult.HasGroup)
            {
                _logger.LogWarning(
                    "⚠️ Potential duplicate detected for RollingStock {RollingStockId}. Duplicate group {GroupId} contains {MemberCount} similar items. Detection method: {Method}, Confidence: {Confidence}",
                    rollingStockId,
                    duplicateResult.GroupId,
                    duplicateResult.MemberItemIds.Count,
                    duplicateResult.Method,
                    duplicateResult.Confidence);

                return new DuplicateResult
                {
                    HasGroup = true,
                    GroupId = duplicateResult.GroupId
                };
            }

            return new DuplicateResult { HasGroup = false };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to check for duplicates for RollingStock {RollingStockId}. Continuing.",
                rollingStockId);
            return new DuplicateResult { HasGroup = false };
        }
    }

    /// <summary>
    /// Link photos to RollingStock entity
    /// Updates EntityType and EntityId so frontend can display them
    /// </summary>
    private void LinkPhotosToRollingStock(List<Photo> photos, Guid rollingStockId)
    {
        // EntityId/EntityType are set via reflection since their setters may be private
        var photoType = typeof(Photo);
        // The properties are looked up by name and written through reflection. If either is not
        // found, the null-conditional SetValue skips it without error.
        var entityIdProp = photoType.GetProperty("EntityId");
        var entityTypeProp = photoType.GetProperty("EntityType");

        foreach (var photo in photos)
        {
            entityIdProp?.SetValue(photo, rollingStockId);
            entityTypeProp?.SetValue(photo, "RollingStock");

            // Mark first photo as primary, others as secondary
            if (photos.IndexOf(photo) == 0)
            {
                // Only the first list entry becomes primary (the earliest upload, in the grouping
                // case), and every other member is explicitly unset.
                photo.SetAsPrimary();
            }
            else
            {
                photo.UnsetAsPrimary();
            }
        }
    }

    /// <summary>
    /// Update batch progress after photo completion (success or failure)
    /// </summary>
    private async Task UpdateBatchProgressAsync(
        Photo photo,
        decimal syntheticCost,
        CancellationToken cancellationToken,
        bool failed = false)
    {
        // Photos outside a batch, or whose batch row cannot be found, leave no batch trace.
        if (!photo.VisionBatchId.HasValue)
        {
            return; // Not part of a batch
        }

        // Get batch
        var batch = await _context.VisionBatches
            .FirstOrDefaultAsync(b => b.Id == photo.VisionBatchId.Value, cancellationToken);

        if (batch == null)
        {
            return;
        }

        if (failed)
        {
            batch.IncrementFailed();
        }
        else
        {
            // The decimal cost is truncated to an int: a cost of 1.7 adds 1 and a cost of 0.4 adds
            // 0.
            batch.IncrementSucceeded((int)syntheticCost);
        }

        var dispatcher = _serviceProvider.GetService<IDomainEventDispatcher>();

        // Check if batch is complete
        if (batch.IsComplete())
        {
            // Completion is saved before the event is dispatched, so the completed state is stored
            // before any event handler runs. Both branches save the counter change.
            batch.MarkCompleted();
            await _context.SaveChangesAsync(cancellationToken);

            // Emit VisionBatchCompletedDomainEvent once per batch
            if (dispatcher != null && batch.CompletedAtUtc.HasValue)
            {
                var batchEvent = new VisionBatchCompletedDomainEvent(
                    batch.Id,
                    batch.OrganizationId,
                    batch.Total,
                    batch.Succeeded,
                    batch.Failed,
                    batch.StartedAtUtc,
                    batch.CompletedAtUtc.Value,
                    batch.EstimatedCostInCents,
                    batch.ActualCostInCents);

                await dispatcher.DispatchAsync(batchEvent, cancellationToken);
            }
        }
        else
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Map AI equipment type to PelvaVan RollingStockType enum
    /// </summary>
    private static RollingStockType MapEquipmentTypeToRollingStockType(
        string? equipmentType,
        string? aarType)
    {
        // Use equipment type if available, fallback to AAR type
        var typeString = (equipmentType ?? aarType ?? "Unknown").ToUpperInvariant();

        // The upper-cased equipment type is preferred, and aarType is used only when equipmentType
        // is null, so an empty equipmentType maps to Other. Examples: "Diesel Locomotive" becomes
        // Locomotive, "Tank_Car" FreightCar, "Caboose" Caboose and "Hopper Car" Other.
        return typeString switch
        {
            "LOCOMOTIVE" or "STEAM LOCOMOTIVE" or "DIESEL LOCOMOTIVE" or "ELECTRIC LOCOMOTIVE" => RollingStockType.Locomotive,
            "REFRIGERATOR CAR" or "FREIGHT CAR" or "FREIGHT_CAR" or "BOXCAR" or "HOPPER" or "REEFER" or "GONDOLA" or "FLATCAR" or "TANK CAR" or "TANK_CAR" => RollingStockType.FreightCar,
            "SLEEPER" or "PASSENGER CAR" or "PASSENGER_CAR" or "COACH" or "DINER" => RollingStockType.PassengerCar,
            "WAYCAR" or "CABOOSE" => RollingStockType.Caboose,
            _ => RollingStockType.Other
        };
    }

    /// <summary>
    /// Extract Indian Railways zonal code from operator/road name
    /// </summary>
    private static string? ExtractIndianZonalCode(string? operatorName)
    {
        if (string.IsNullOrWhiteSpace(operatorName))
            return null;

        // Arms are tried top to bottom as substring tests, so compound names must come before
        // their parts. "South Central Railway" hits the SOUTH CENTRAL arm before the plain CENTRAL
        // arm and yields "SCR". A name containing none of the listed words gives null, which stops
        // the Indian lookup.
        var operatorUpper = operatorName.ToUpperInvariant();

        // Map operator names to zonal codes (most specific names first)
        return operatorUpper switch
        {
            var o when o.Contains("SOUTH EAST CENTRAL") => "SECR",
            var o when o.Contains("NORTH EASTERN") => "NER",
            var o when o.Contains("NORTHEAST FRONTIER") => "NFR",
            var o when o.Contains("SOUTH CENTRAL") => "SCR",
            var o when o.Contains("SOUTH EASTERN") => "SER",
            var o when o.Contains("WEST CENTRAL") => "WCR",
            var o when o.Contains("NORTH WESTERN") => "NWR",
            var o when o.Contains("NORTH CENTRAL") => "NCR",
            var o when o.Contains("SOUTH WESTERN") => "SWR",
            var o when o.Contains("EAST CENTRAL") => "ECR",
            var o when o.Contains("EAST COAST") => "ECoR",
            var o when o.Contains("CENTRAL") => "CR",
            var o when o.Contains("EASTERN") => "ER",
            var o when o.Contains("NORTHERN") => "NR",
            var o when o.Contains("SOUTHERN") => "SR",
            var o when o.Contains("WESTERN") => "WR",
            var o when o.Contains("METRO") => "METRO",
            _ => null
        };
    }

    /// <summary>
    /// Publish photo progress notification
    /// Non-blocking - if publish fails, we log and continue (notifications are non-critical)
    /// </summary>
    private async Task PublishPhotoProgressNotificationAsync(
        Guid organizationId,
        Photo photo,
        string status,
        decimal? confidence,
        Guid? rollingStockId,
        bool createdRollingStock,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        // Returns quietly when no notification service is registered, or when the failure path
        // could not reload the photo and passed null.
        if (_progressNotificationService == null || photo == null)
        {
            return; // Service not available or photo is null
        }

        try
        {
            // Carries the photo's VisionBatchId, which is null for standalone photos.
            var notification = new PhotoProgressNotification
            {
                OrganizationId = organizationId,
                PhotoId = photo.Id,
                Status = status,
                Confidence = confidence,
                ErrorMessage = errorMessage,
                RollingStockId = rollingStockId,
                CreatedRollingStock = createdRollingStock,
                VisionBatchId = photo.VisionBatchId
            };

            await _progressNotificationService.PublishPhotoProgressAsync(notification, cancellationToken);
            _logger.LogDebug(
                "Published photo progress notification - PhotoId: {PhotoId}, Status: {Status}, OrgId: {OrgId}",
                photo.Id, status, organizationId);
        }
        catch (Exception ex)
        {
            // Log and continue - notifications are non-critical
            _logger.LogWarning(ex,
                "Failed to publish photo progress notification for PhotoId: {PhotoId}",
                photo.Id);
        }
    }

    /// <summary>
    /// Dispatch auto-valuation event after RollingStock creation
    /// </summary>
    private async Task DispatchAutoValuationEventAsync(
        Guid rollingStockId,
        Guid organizationId,
        Guid photoId,
        VisionAnalysisDto analysisResult,
        CancellationToken cancellationToken)
    {
        // Event dispatch is best-effort: a missing dispatcher or a failing dispatch is logged, and
        // the created item is kept.
        try
        {
            var eventDispatcher = _serviceProvider.GetService<IDomainEventDispatcher>();
            if (eventDispatcher == null)
            {
                _logger.LogDebug("Domain event dispatcher not available, skipping auto-valuation event");
                return;
            }

            // The event names the photo that triggered the analysis, not every grouped photo, plus
            // identifying details from the vision result.
            var createdEvent = new RollingStockCreatedFromVisionEvent(
                rollingStockId,
                organizationId,
                photoId,
                analysisResult.Confidence,
                analysisResult.Manufacturer,
                analysisResult.CatalogNumber,
                analysisResult.Scale,
                analysisResult.Condition);

            await eventDispatcher.DispatchAsync(createdEvent, cancellationToken);
            _logger.LogInformation(
                "Dispatched auto-valuation event for RollingStock {RollingStockId}",
                rollingStockId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to dispatch auto-valuation event for RollingStock {RollingStockId}. Item was created successfully.",
                rollingStockId);
        }
    }

    /// <summary>
    /// Outcome of prototype matching
    /// </summary>
    private class PrototypeResult
    {
        /// <summary>
        /// Linked is true only for a stored prototype match scoring at least 70, and Confidence is
        /// set only in that case.
        /// </summary>
        public bool Linked { get; set; }
        public decimal? Confidence { get; set; }
        /// <summary>
        /// Set only from live research, and only alongside Linked false.
        /// </summary>
        public Application.Services.PrototypeResearch.PrototypeResearchResult? ResearchData { get; set; }
    }

    /// <summary>
    /// HasGroup and GroupId mirror the duplicate service's answer. GroupId stays null when no group
    /// was found or the check failed.
    /// </summary>
    private class DuplicateResult
    {
        public bool HasGroup { get; set; }
        public Guid? GroupId { get; set; }
    }
}
