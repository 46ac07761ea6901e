using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

// CancelBatchCatalogJobCommand stands in CancelBatchCatalogJobCommandHandler.cs (with its handler).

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
