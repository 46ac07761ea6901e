using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a single photo or video frame in a batch catalog job.
/// Tracks individual upload and AI analysis status.
/// </summary>
public class BatchCatalogItem : BaseEntity, ITenantEntity
{
    /// <inheritdoc/>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Foreign key to the parent batch job.
    /// </summary>
    public Guid BatchCatalogJobId { get; private set; }

    /// <summary>
    /// Original file name (preserved for recovery and audit).
    /// </summary>
    public string OriginalFileName { get; private set; } = string.Empty;

    /// <summary>
    /// Associated photo ID once uploaded.
    /// </summary>
    public Guid? PhotoId { get; private set; }

    /// <summary>
    /// Current status of this item in the processing pipeline.
    /// </summary>
    public BatchCatalogItemStatus Status { get; private set; }

    /// <summary>
    /// Sequence number within the batch (for ordering and display).
    /// </summary>
    public int SequenceNumber { get; private set; }

    /// <summary>
    /// File size in bytes.
    /// </summary>
    public long FileSizeBytes { get; private set; }

    // ============================================
    // AI DETECTION RESULTS
    // ============================================

    /// <summary>
    /// AI analysis confidence for this item (0-100).
    /// </summary>
    public decimal? AiConfidence { get; private set; }

    /// <summary>
    /// Detected manufacturer.
    /// </summary>
    public string? DetectedManufacturer { get; private set; }

    /// <summary>
    /// Detected model number.
    /// </summary>
    public string? DetectedModelNumber { get; private set; }

    /// <summary>
    /// Detected road name.
    /// </summary>
    public string? DetectedRoadName { get; private set; }

    /// <summary>
    /// Detected road number.
    /// </summary>
    public string? DetectedRoadNumber { get; private set; }

    /// <summary>
    /// Detected rolling stock type.
    /// </summary>
    public string? DetectedType { get; private set; }

    /// <summary>
    /// Detected scale.
    /// </summary>
    public string? DetectedScale { get; private set; }

    /// <summary>
    /// ID of the draft rolling stock created from this item.
    /// </summary>
    public Guid? DraftAssetId { get; private set; }

    // ============================================
    // TIMESTAMPS
    // ============================================

    /// <summary>
    /// When this item was uploaded.
    /// </summary>
    public DateTime? UploadedAt { get; private set; }

    /// <summary>
    /// When AI analysis started.
    /// </summary>
    public DateTime? AnalysisStartedAt { get; private set; }

    /// <summary>
    /// When AI analysis completed.
    /// </summary>
    public DateTime? AnalysisCompletedAt { get; private set; }

    /// <summary>
    /// Error message if processing failed.
    /// </summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// Number of times processing was retried.
    /// </summary>
    public int RetryCount { get; private set; }

    // ============================================
    // VIDEO FRAME FIELDS
    // ============================================

    /// <summary>
    /// For frame-based items: frame index number.
    /// </summary>
    public int? FrameNumber { get; private set; }

    /// <summary>
    /// For frame-based items: timestamp in the source video (seconds).
    /// </summary>
    public decimal? VideoTimestampSeconds { get; private set; }

    // ============================================
    // DUPLICATE DETECTION
    // ============================================

    /// <summary>
    /// If this item is a potential duplicate of an existing rolling stock,
    /// this field references that existing item.
    /// </summary>
    public Guid? PotentialDuplicateOfId { get; private set; }

    /// <summary>
    /// If this item is a filmstrip segment of another item,
    /// this field references the parent item.
    /// </summary>
    public Guid? ParentBatchItemId { get; private set; }

    /// <summary>
    /// Indicates whether duplicates have been detected for this item.
    /// </summary>
    public bool HasDuplicates { get; private set; }

    /// <summary>
    /// Confidence score for duplicate detection (0-100).
    /// Indicates how confident we are that this is a duplicate.
    /// </summary>
    public decimal? DuplicateMatchConfidence { get; private set; }

    // ============================================
    // NAVIGATION PROPERTIES
    // ============================================

    /// <summary>
    /// Parent batch catalog job.
    /// </summary>
    public virtual BatchCatalogJob BatchCatalogJob { get; private set; } = null!;

    /// <summary>
    /// Associated photo (if this is a photo item).
    /// </summary>
    public virtual Photo? Photo { get; private set; }

    /// <summary>
    /// Draft rolling stock created from this item.
    /// </summary>
    public virtual RollingStock? DraftAsset { get; private set; }

    // ============================================
    // CONSTRUCTOR
    // ============================================

    private BatchCatalogItem() { } // EF Core

    /// <summary>
    /// Creates a new batch catalog item for a standalone photo.
    /// </summary>
    public static BatchCatalogItem CreateForPhoto(
        Guid organizationId,
        Guid batchJobId,
        Guid photoId,
        int sequenceNumber,
        string originalFileName,
        long fileSizeBytes)
    {
        // No input is validated here; the file name and size are stored as given.
        return new BatchCatalogItem
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            BatchCatalogJobId = batchJobId,
            PhotoId = photoId,
            SequenceNumber = sequenceNumber,
            OriginalFileName = originalFileName,
            FileSizeBytes = fileSizeBytes,
            Status = BatchCatalogItemStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates a new batch catalog item for a video frame.
    /// </summary>
    public static BatchCatalogItem CreateForVideoFrame(
        Guid organizationId,
        Guid batchJobId,
        Guid photoId,
        int frameNumber,
        decimal videoTimestampSeconds,
        string fileName,
        long fileSizeBytes)
    {
        // SequenceNumber takes the frame number, so frame items sort by frame index; it may
        // collide with sequence numbers of photo items in the same job.
        return new BatchCatalogItem
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            BatchCatalogJobId = batchJobId,
            PhotoId = photoId,
            SequenceNumber = frameNumber,
            FrameNumber = frameNumber,
            VideoTimestampSeconds = videoTimestampSeconds,
            OriginalFileName = fileName,  // Save original filename
            FileSizeBytes = fileSizeBytes,
            Status = BatchCatalogItemStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Marks the item as uploaded.
    /// </summary>
    public void MarkUploaded()
    {
        // None of the status methods check the current status, so any transition is accepted,
        // including out of Completed or Failed.
        Status = BatchCatalogItemStatus.Uploaded;
        UploadedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the item as analyzing.
    /// </summary>
    public void StartAnalysis()
    {
        Status = BatchCatalogItemStatus.Analyzing;
        AnalysisStartedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets AI analysis results.
    /// </summary>
    public void SetAnalysisResults(
        decimal confidence,
        string? manufacturer,
        string? modelNumber,
        string? roadName,
        string? roadNumber,
        string? type,
        string? scale)
    {
        AiConfidence = confidence;
        DetectedManufacturer = manufacturer;
        DetectedModelNumber = modelNumber;
        DetectedRoadName = roadName;
        DetectedRoadNumber = roadNumber;
        DetectedType = type;
        DetectedScale = scale;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the draft asset created from this item.
    /// </summary>
    public void SetDraftAsset(Guid draftAssetId)
    {
        DraftAssetId = draftAssetId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the item as completed.
    /// </summary>
    public void MarkCompleted()
    {
        Status = BatchCatalogItemStatus.Completed;
        AnalysisCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the item as failed with error message.
    /// </summary>
    public void MarkFailed(string errorMessage)
    {
        // ErrorMessage stays until IncrementRetry clears it.
        ErrorMessage = errorMessage;
        Status = BatchCatalogItemStatus.Failed;
        AnalysisCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the item as skipped (e.g., not railroad equipment).
    /// </summary>
    public void Skip()
    {
        // Leaves the analysis timestamps untouched, so a skipped item may still report a duration.
        Status = BatchCatalogItemStatus.Skipped;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increments retry count and resets status to allow retry.
    /// </summary>
    public void IncrementRetry()
    {
        // Puts the item back at Uploaded so it can be analysed again. The earlier detection
        // results, draft asset and duplicate flags are kept.
        RetryCount++;
        Status = BatchCatalogItemStatus.Uploaded;  // Reset to allow re-processing
        ErrorMessage = null;
        AnalysisStartedAt = null;
        AnalysisCompletedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the CreatedBy field for audit trail.
    /// Used when creating BatchCatalogItems to track which user uploaded the file.
    /// </summary>
    /// <param name="userId">User ID who created this item</param>
    public void SetCreatedBy(string userId)
    {
        CreatedBy = userId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Calculates the actual processing duration.
    /// Returns null if analysis hasn't been completed.
    /// </summary>
    public long? CalculateDurationMs()
    {
        if (!AnalysisStartedAt.HasValue || !AnalysisCompletedAt.HasValue)
            return null;

        // Truncates to whole milliseconds. It is negative if a later StartAnalysis ran after
        // completion without a retry in between.
        return (long)(AnalysisCompletedAt.Value - AnalysisStartedAt.Value).TotalMilliseconds;
    }

    // ============================================
    // DUPLICATE DETECTION METHODS
    // ============================================

    /// <summary>
    /// Marks this item as a potential duplicate of an existing rolling stock.
    /// Sets the duplicate match confidence score.
    /// </summary>
    /// <param name="existingRollingStockId">ID of the existing rolling stock to compare against</param>
    /// <param name="confidence">Confidence score (0-100) that this is a duplicate</param>
    public void MarkAsPotentialDuplicateOf(Guid existingRollingStockId, decimal confidence)
    {
        // Sets HasDuplicates as well, while MarkAsChildOf does not; both write the same confidence
        // field, so the later call wins.
        PotentialDuplicateOfId = existingRollingStockId;
        DuplicateMatchConfidence = confidence;
        HasDuplicates = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks this item as a child (filmstrip segment) of another item.
    /// Used when multiple detections in the same batch correspond to the same asset.
    /// </summary>
    /// <param name="parentBatchItemId">ID of the parent BatchCatalogItem</param>
    /// <param name="confidence">Confidence score (0-100) of this detection matching the parent</param>
    public void MarkAsChildOf(Guid parentBatchItemId, decimal confidence)
    {
        ParentBatchItemId = parentBatchItemId;
        DuplicateMatchConfidence = confidence;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks this item as having duplicates.
    /// </summary>
    public void MarkAsHavingDuplicates()
    {
        HasDuplicates = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears all duplicate detection flags.
    /// Called when user resolves a duplicate issue (e.g., skips or merges items).
    /// </summary>
    public void ClearDuplicateFlags()
    {
        // Resets every duplicate field at once, whichever method set it.
        PotentialDuplicateOfId = null;
        ParentBatchItemId = null;
        HasDuplicates = false;
        DuplicateMatchConfidence = null;
        UpdatedAt = DateTime.UtcNow;
    }
}
