using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Command to cancel a running batch catalog job.
/// </summary>
public class CancelBatchCatalogJobCommand : ICommand<Application.Common.Result<bool>>
{
    /// <summary>
    /// ID of the batch catalog job to cancel.
    /// </summary>
    public Guid JobId { get; set; }
    
    /// <summary>
    /// Optional reason for cancellation.
    /// </summary>
    public string? CancellationReason { get; set; }
    
    /// <summary>
    /// Whether to delete photos for items that haven't been processed yet.
    /// </summary>
    public bool DeleteUnprocessedPhotos { get; set; }
    
    /// <summary>
    /// Whether to delete draft assets created during processing.
    /// </summary>
    public bool DeleteDraftAssets { get; set; } = false;
    
    /// <summary>
    /// If true, the job record will be permanently deleted instead of just marking as cancelled.
    /// </summary>
    public bool DeleteJobRecord { get; set; } = false;
    
    /// <summary>
    /// Parameterless constructor for object initialisers. All delete flags default to false, so a
    /// plain cancel removes nothing.
    /// </summary>
    public CancelBatchCatalogJobCommand() { }
    
    /// <summary>
    /// Sets only the job id and the reason. The delete flags keep their false defaults.
    /// </summary>
    public CancelBatchCatalogJobCommand(Guid jobId, string? reason = null)
    {
        JobId = jobId;
        CancellationReason = reason;
    }
}

/// <summary>
/// Result of cancelling a batch catalog job.
/// </summary>
public class CancelBatchCatalogJobResult
{
    public bool Success { get; set; }
    public Guid JobId { get; set; }
    public BatchCatalogJobDto? Job { get; set; }
    
    /// <summary>
    /// Number of pending items that were cancelled (not yet processed).
    /// </summary>
    public int PendingItemsCancelled { get; set; }
    
    /// <summary>
    /// Number of photos that were deleted from storage.
    /// </summary>
    public int PhotosDeleted { get; set; }
    
    /// <summary>
    /// Number of draft assets that were deleted.
    /// </summary>
    public int DraftAssetsDeleted { get; set; }
    
    /// <summary>
    /// Number of items that were already processed and kept.
    /// </summary>
    public int ItemsAlreadyProcessed { get; set; }
    
    /// <summary>
    /// Total cost incurred (for items already processed/uploaded).
    /// </summary>
    public decimal CostIncurred { get; set; }
    
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// CostIncurred covers items already processed or uploaded. Pending items that were cancelled
    /// add nothing to it.
    /// </summary>
    public static CancelBatchCatalogJobResult Succeeded(
        Guid jobId,
        BatchCatalogJobDto job,
        int pendingItemsCancelled,
        int itemsAlreadyProcessed,
        int photosDeleted,
        int draftAssetsDeleted,
        decimal costIncurred)
    {
        return new CancelBatchCatalogJobResult
        {
            Success = true,
            JobId = jobId,
            Job = job,
            PendingItemsCancelled = pendingItemsCancelled,
            ItemsAlreadyProcessed = itemsAlreadyProcessed,
            PhotosDeleted = photosDeleted,
            DraftAssetsDeleted = draftAssetsDeleted,
            CostIncurred = costIncurred
        };
    }
    
    public static CancelBatchCatalogJobResult Failed(Guid jobId, string errorMessage)
    {
        return new CancelBatchCatalogJobResult
        {
            Success = false,
            JobId = jobId,
            ErrorMessage = errorMessage
        };
    }
    
    /// <summary>
    /// Returns a distinct message for a completed job, so callers can tell it apart from other
    /// failures without parsing text.
    /// </summary>
    public static CancelBatchCatalogJobResult AlreadyCompleted(Guid jobId)
    {
        return new CancelBatchCatalogJobResult
        {
            Success = false,
            JobId = jobId,
            ErrorMessage = "This job has already been completed and cannot be cancelled."
        };
    }
    
    /// <summary>
    /// Cancelling twice is reported as a failure, not treated as a no-op success.
    /// </summary>
    public static CancelBatchCatalogJobResult AlreadyCancelled(Guid jobId)
    {
        return new CancelBatchCatalogJobResult
        {
            Success = false,
            JobId = jobId,
            ErrorMessage = "This job has already been cancelled."
        };
    }
}
