/*
 * Tracks one uploaded file or video frame within a batch catalog job, from upload through AI
 * analysis and confirmation into a draft asset, plus duplicate detection. Status carries the
 * item's stage as a BatchCatalogItemStatus value, while the nullable timing, detection and link
 * fields stay empty until the step that fills them has run. Video frames reuse the same shape,
 * adding a frame number and timestamp.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.BatchCatalog;

public class BatchCatalogItemDto
{
    // Identity
    public Guid Id { get; set; }
    public Guid BatchCatalogJobId { get; set; }
    /// <summary>
    /// PhotoId is nullable, so an item can exist without a linked photo; PhotoUrl and ThumbnailUrl
    /// below depend on that link.
    /// </summary>
    public Guid? PhotoId { get; set; }

    // Status
    public BatchCatalogItemStatus Status { get; set; }
    public int SequenceNumber { get; set; }

    // File info
    public string OriginalFileName { get; set; } = string.Empty;
    /// <summary>
    /// File size is a long because byte counts of large uploads can pass the int range.
    /// </summary>
    public long FileSizeBytes { get; set; }

    // AI analysis results (populated after analysis complete)
    public decimal? AiConfidence { get; set; }
    public string? DetectedManufacturer { get; set; }
    public string? DetectedModelNumber { get; set; }
    public string? DetectedRoadName { get; set; }
    public string? DetectedRoadNumber { get; set; }
    public string? DetectedType { get; set; }
    public string? DetectedScale { get; set; }

    // Draft asset created from this item (after confirm)
    public Guid? DraftAssetId { get; set; }

    // Processing metadata
    public DateTime? UploadedAt { get; set; }
    public DateTime? AnalysisStartedAt { get; set; }
    public DateTime? AnalysisCompletedAt { get; set; }
    /// <summary>
    /// Duration is a nullable long of milliseconds, separate from the two timestamps above, so it
    /// can be read without subtracting them.
    /// </summary>
    public long? ProcessingDurationMs { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// RetryCount is a plain int that starts at zero; ErrorMessage above holds the text of the
    /// latest failure when set.
    /// </summary>
    public int RetryCount { get; set; }

    // Video frame metadata
    public int? FrameNumber { get; set; }
    /// <summary>
    /// Held as decimal seconds so fractional frame times keep their precision; both video fields
    /// are null for items that are not frames.
    /// </summary>
    public decimal? VideoTimestampSeconds { get; set; }

    // Photo URLs (derived from Photo relationship)
    public string? PhotoUrl { get; set; }
    public string? ThumbnailUrl { get; set; }

    // Deduplication
    public bool HasDuplicates { get; set; }
    /// <summary>
    /// ParentBatchItemId and PotentialDuplicateOfId refer to other batch items by ID, and
    /// DuplicateMatchConfidence scores that suspected match; all three are null when no relation is
    /// recorded.
    /// </summary>
    public Guid? ParentBatchItemId { get; set; }
    public Guid? PotentialDuplicateOfId { get; set; }
    public decimal? DuplicateMatchConfidence { get; set; }
}
