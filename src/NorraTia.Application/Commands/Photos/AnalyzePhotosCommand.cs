/*
 * Checks an AI photo scan request, enforces the tenant's AI analysis quota, then buffers each
 * uploaded photo into memory with its position and sends them all in one call to the vision
 * service. The handler then maps the service's result into a flat DTO. An empty photo list throws
 * a ValidationException, while a missing tenant or an exhausted quota is reported inside the
 * returned DTO rather than thrown. Only the work after the quota check sits inside the try block,
 * so any failure while reading streams or analyzing is logged and rethrown as an
 * ApplicationException that carries the original as its inner exception.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Exceptions;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Photos;

/// <summary>
/// Command to analyze photos using AI vision service
/// </summary>
public class AnalyzePhotosCommand : ICommand<VisionAnalysisResultDto>, ITrackedCommand
{
    /// <summary>
    /// An empty list is rejected by the handler before any tenant lookup, quota check or stream
    /// read.
    /// </summary>
    public List<PhotoUploadDto> Photos { get; set; } = new();
    public RollingStockType ItemType { get; set; }
    /// <summary>
    /// The code is fixed and exposed through ITrackedCommand, so it is the same for every instance.
    /// </summary>
    public string? OperationCode => "AI_PHOTO_SCAN";
}

public class AnalyzePhotosHandler : ICommandHandler<AnalyzePhotosCommand, VisionAnalysisResultDto>
{
    private readonly IVisionAnalysisService _visionService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AnalyzePhotosHandler> _logger;

    public AnalyzePhotosHandler(
        IVisionAnalysisService visionService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ITenantService tenantService,
        ILogger<AnalyzePhotosHandler> logger)
    {
        _visionService = visionService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<VisionAnalysisResultDto> HandleAsync(AnalyzePhotosCommand command, CancellationToken cancellationToken)
    {
        // Validate photos
        if (!command.Photos.Any())
        {
            // Each tuple pairs a property name with its message, and throwing here means an empty
            // request never reaches the quota check.
            throw new ValidationException(new[]
            {
                new ValueTuple<string, string>("Photos", "At least one photo is required for analysis")
            });
        }

        // Check AI quota limits before processing
        var organizationId = _tenantService.CurrentTenantId;
        // A missing tenant is returned as an error result, not as a quota denial, so QuotaExceeded
        // stays false and no upgrade tier is suggested.
        if (!organizationId.HasValue)
        {
            return new VisionAnalysisResultDto
            {
                QuotaExceeded = false,
                ErrorMessage = "Organization context not found"
            };
        }

        // This runs before any photo is read, so a denied request costs no stream copying and no
        // vision call.
        var quotaResult = await _subscriptionEnforcement.CanPerformAiAnalysisAsync(organizationId.Value, cancellationToken);
        if (!quotaResult.IsAllowed)
        {
            _logger.LogWarning("AI analysis quota limit reached for organization {OrganizationId}: {DenialReason}", 
                organizationId.Value, quotaResult.DenialReason);
            
            // A null denial reason falls back to a generic message, and SuggestedUpgradeTier is
            // passed through as given, possibly null.
            return new VisionAnalysisResultDto
            {
                QuotaExceeded = true,
                ErrorMessage = quotaResult.DenialReason ?? "You have reached your plan's AI analysis limit",
                SuggestedUpgradeTier = quotaResult.SuggestedUpgradeTier
            };
        }

        _logger.LogInformation("Analyzing {PhotoCount} photos for {ItemType}", command.Photos.Count, command.ItemType);

        try
        {
            // Convert photos to PhotoWithPosition for position-aware analysis
            var photosWithPositions = new List<PhotoWithPosition>();
            
            foreach (var photo in command.Photos)
            {
                // Each stream is copied in full into a buffer because the analysis takes byte
                // arrays. CopyToAsync reads from the stream's current position and leaves it at
                // the end.
                using var ms = new MemoryStream();
                await photo.Stream.CopyToAsync(ms, cancellationToken);
                
                photosWithPositions.Add(new PhotoWithPosition
                {
                    ImageData = ms.ToArray(),
                    FileName = photo.FileName,
                    Position = photo.Position
                });
            }

            // Photos whose Position is null appear as Unknown in the joined list.
            _logger.LogInformation("Using position-aware multi-image analysis for {PhotoCount} photos with positions: {Positions}", 
                photosWithPositions.Count, 
                string.Join(", ", photosWithPositions.Select(p => p.Position?.ToString() ?? "Unknown")));

            // Use position-aware analysis with enhanced context
            var analysisResult = await _visionService.AnalyzeImagesWithPositionsAsync(
                photosWithPositions, 
                command.ItemType, 
                cancellationToken);

            // Convert Domain VisionAnalysisResult to Application DTO
            var result = new VisionAnalysisResultDto
            {
                PhotosAnalyzed = command.Photos.Count,
                DetectedInfo = new Dictionary<string, string>(),
                HasConflicts = false
            };

            // With a null analysis result the DTO still reports PhotosAnalyzed as the photo count,
            // with an empty DetectedInfo, no metadata and no primary car fields.
            if (analysisResult != null)
            {
                // Copy extracted data to DetectedInfo
                foreach (var data in analysisResult.ExtractedData)
                {
                    // Every extracted value is flattened to a string, and a null value becomes an
                    // empty string.
                    result.DetectedInfo[data.Key] = data.Value?.ToString() ?? string.Empty;
                }

                // Copy metadata
                result.AnalysisMetadata = new Dictionary<string, object>
                {
                    ["ModelVersion"] = analysisResult.Metadata.ModelVersion,
                    ["ProcessingTimeMs"] = analysisResult.Metadata.ProcessingTimeMs,
                    ["ImageCount"] = analysisResult.Metadata.ImageCount,
                    ["AnalyzedAt"] = analysisResult.Metadata.AnalyzedAt
                };

                // Extract primary car information for item creation
                if (analysisResult.ExtractedData.TryGetValue("reportingMark", out var reportingMark))
                {
                    // This reads the same extracted data as DetectedInfo, so the mark also appears
                    // there under the key reportingMark. A null value leaves this property null
                    // rather than empty.
                    result.PrimaryCarReportingMark = reportingMark?.ToString();
                }

                if (analysisResult.ExtractedData.TryGetValue("roadNumber", out var roadNumber))
                {
                    result.PrimaryCarRoadNumber = roadNumber?.ToString();
                }
            }

            _logger.LogInformation("Vision analysis completed successfully for {PhotoCount} photos", command.Photos.Count);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during vision analysis");
            // Cancellation during the copy or the analysis is also caught here and surfaces as
            // this ApplicationException.
            throw new ApplicationException("Failed to analyze photos. Please try again.", ex);
        }
    }
}
