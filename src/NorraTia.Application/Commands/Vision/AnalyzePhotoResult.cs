namespace NorraTia.Application.Commands.Vision;

/// <summary>
/// Result of analyzing a photo
/// </summary>
public class AnalyzePhotoResult
{
    public bool Success { get; set; }
    public Guid PhotoId { get; set; }
    /// <summary>
    /// Null when the analysis linked or created no rolling stock, including on failure.
    /// </summary>
    public Guid? RollingStockId { get; set; }
    /// <summary>
    /// No other range is shown for this score; a failed result built by Failure leaves it at 0.
    /// </summary>
    public decimal Confidence { get; set; }
    public Guid? VisionAnalysisLogId { get; set; }

    /// <summary>
    /// Whether a new rolling stock was created from this analysis
    /// </summary>
    public bool CreatedRollingStock { get; set; }

    /// <summary>
    /// Whether the photo was linked to an existing prototype
    /// </summary>
    public bool LinkedPrototype { get; set; }

    /// <summary>
    /// Prototype match confidence score
    /// </summary>
    public decimal? PrototypeMatchConfidence { get; set; }

    /// <summary>
    /// Whether a duplicate was detected
    /// </summary>
    public bool DuplicateDetected { get; set; }

    /// <summary>
    /// Duplicate group ID if a duplicate was found
    /// </summary>
    public Guid? DuplicateGroupId { get; set; }

    /// <summary>
    /// Number of related photos found
    /// </summary>
    public int RelatedPhotosCount { get; set; }

    /// <summary>
    /// Error message if analysis failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Processing time in milliseconds
    /// </summary>
    public long ProcessingTimeMs { get; set; }

    /// <summary>
    /// Whether the analysis was skipped due to quota exceeded
    /// </summary>
    public bool QuotaExceeded { get; set; }

    /// <summary>
    /// Suggested upgrade tier when quota is exceeded
    /// </summary>
    public string? SuggestedUpgradeTier { get; set; }

    /// <summary>
    /// Factory for a failed analysis; callers still get the photo id back so the failure can be
    /// matched to its photo.
    /// </summary>
    public static AnalyzePhotoResult Failure(Guid photoId, string errorMessage)
    {
        // Sets only Success, PhotoId and ErrorMessage; every other member keeps its default, so
        // RollingStockId and VisionAnalysisLogId are null, Confidence is 0 and QuotaExceeded is
        // false.
        return new AnalyzePhotoResult
        {
            Success = false,
            PhotoId = photoId,
            ErrorMessage = errorMessage
        };
    }
}
