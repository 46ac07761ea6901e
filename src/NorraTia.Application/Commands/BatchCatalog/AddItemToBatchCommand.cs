using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Command to add a single photo/frame to an existing batch catalog job.
/// Supports streaming uploads for rapid capture mode.
/// </summary>
public class AddItemToBatchCommand : ICommand<Application.Common.Result<DTOs.BatchCatalog.BatchCatalogItemDto>>
{
    /// <summary>
    /// ID of the batch catalog job to add item to.
    /// </summary>
    public Guid JobId { get; set; }
    
    /// <summary>
    /// Photo file data.
    /// </summary>
    public byte[] FileData { get; set; } = Array.Empty<byte>();
    
    /// <summary>
    /// Original file name.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    
    /// <summary>
    /// MIME content type.
    /// </summary>
    public string ContentType { get; set; } = string.Empty;
    
    /// <summary>
    /// Optional sequence number (auto-assigned if not provided).
    /// </summary>
    public int? SequenceNumber { get; set; }
    
    /// <summary>
    /// Optional photo position.
    /// </summary>
    public PhotoPosition Position { get; set; } = PhotoPosition.Unspecified;
    
    /// <summary>
    /// For video frames: the frame number extracted.
    /// </summary>
    public int? FrameNumber { get; set; }
    
    /// <summary>
    /// For video frames: timestamp in seconds within video.
    /// </summary>
    public decimal? VideoTimestampSeconds { get; set; }
    
    /// <summary>
    /// Create command for adding a regular photo.
    /// </summary>
    public static AddItemToBatchCommand ForPhoto(
        Guid jobId,
        byte[] fileData,
        string fileName,
        string contentType,
        int? sequenceNumber = null,
        PhotoPosition position = PhotoPosition.Unspecified)
    {
        // Frame fields stay null here, so the handler treats this as a photo rather than a video
        // frame.
        return new AddItemToBatchCommand
        {
            JobId = jobId,
            FileData = fileData,
            FileName = fileName,
            ContentType = contentType,
            SequenceNumber = sequenceNumber,
            Position = position
        };
    }
    
    /// <summary>
    /// Create command for adding a video frame.
    /// </summary>
    public static AddItemToBatchCommand ForVideoFrame(
        Guid jobId,
        byte[] frameData,
        string fileName,
        int frameNumber,
        decimal videoTimestampSeconds)
    {
        // Frames always get image/jpeg, whatever the file name says. SequenceNumber stays null, so
        // the handler assigns TotalItems + 1.
        return new AddItemToBatchCommand
        {
            JobId = jobId,
            FileData = frameData,
            FileName = fileName,
            ContentType = "image/jpeg",
            FrameNumber = frameNumber,
            VideoTimestampSeconds = videoTimestampSeconds
        };
    }
}

/// <summary>
/// Result of adding item to batch job.
/// </summary>
public class AddItemToBatchResult
{
    public bool Success { get; set; }
    public Guid ItemId { get; set; }
    public Guid? PhotoId { get; set; }
    public int SequenceNumber { get; set; }
    public DTOs.BatchCatalog.BatchCatalogItemDto? Item { get; set; }
    
    /// <summary>
    /// Job progress after adding item.
    /// </summary>
    public BatchJobProgressDto? Progress { get; set; }
    
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// If true, the job has reached its maximum items and is ready for processing.
    /// </summary>
    public bool JobFull { get; set; }
    
    /// <summary>
    /// Maximum items allowed for this job mode.
    /// </summary>
    public int? MaxItemsAllowed { get; set; }
    
    /// <summary>
    /// JobFull stays false, and MaxItemsAllowed stays null on success.
    /// </summary>
    public static AddItemToBatchResult Succeeded(
        Guid itemId,
        Guid? photoId,
        int sequenceNumber,
        DTOs.BatchCatalog.BatchCatalogItemDto item,
        BatchJobProgressDto progress)
    {
        return new AddItemToBatchResult
        {
            Success = true,
            ItemId = itemId,
            PhotoId = photoId,
            SequenceNumber = sequenceNumber,
            Item = item,
            Progress = progress
        };
    }
    
    public static AddItemToBatchResult Failed(string errorMessage)
    {
        return new AddItemToBatchResult { Success = false, ErrorMessage = errorMessage };
    }
    
    /// <summary>
    /// Success is false but JobFull is set, so callers can tell a full job apart from a general
    /// failure.
    /// </summary>
    public static AddItemToBatchResult JobFullResult(int maxItems)
    {
        return new AddItemToBatchResult
        {
            Success = false,
            JobFull = true,
            MaxItemsAllowed = maxItems,
            ErrorMessage = $"This batch job has reached its maximum of {maxItems} items."
        };
    }
}

/// <summary>
/// Progress DTO for batch job (nested in AddItemToBatchResult).
/// </summary>
public class BatchJobProgressDto
{
    public int TotalItems { get; set; }
    public int UploadedItems { get; set; }
    public int ProcessingItems { get; set; }
    public int CompletedItems { get; set; }
    public int FailedItems { get; set; }
    public decimal ProgressPercent { get; set; }
    public int? EstimatedSecondsRemaining { get; set; }
}
