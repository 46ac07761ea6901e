using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Individual item within a batch - Tracks processing status of single asset
/// </summary>
public class Model3DGenerationBatchItem : BaseEntity
{
    public Guid BatchId { get; private set; }
    public virtual Model3DGenerationBatch Batch { get; private set; } = null!;
    
    public Guid RollingStockId { get; private set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;
    
    /// <summary>
    /// Processing status: Pending, Processing, Completed, Failed, MissingPhotos
    /// </summary>
    public string Status { get; private set; } = "Pending";
    
    /// <summary>
    /// Error message if processing failed
    /// </summary>
    public string? ErrorMessage { get; private set; }
    
    /// <summary>
    /// When this item's processing started
    /// </summary>
    public DateTime? ProcessingStartedAt { get; private set; }
    
    /// <summary>
    /// When this item's processing completed
    /// </summary>
    public DateTime? ProcessingCompletedAt { get; private set; }
    
    /// <summary>
    /// URL to the generated model (if successful)
    /// </summary>
    public string? GeneratedModelUrl { get; private set; }
    
    private Model3DGenerationBatchItem() { } // EF Core
    
    public static Model3DGenerationBatchItem Create(Guid batchId, Guid rollingStockId)
    {
        // Items start Pending with no timestamps; the processing methods fill them in.
        return new Model3DGenerationBatchItem
        {
            BatchId = batchId,
            RollingStockId = rollingStockId,
            Status = "Pending",
            CreatedAt = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// Status moves are not guarded, so calling them out of order overwrites earlier results.
    /// </summary>
    public void StartProcessing()
    {
        Status = "Processing";
        ProcessingStartedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void Complete(string modelUrl)
    {
        Status = "Completed";
        GeneratedModelUrl = modelUrl;
        ProcessingCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void Fail(string errorMessage)
    {
        Status = "Failed";
        ErrorMessage = errorMessage;
        ProcessingCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// MissingPhotos is a final state like Failed: it sets the completion time and a fixed error
    /// message.
    /// </summary>
    public void SetMissingPhotos()
    {
        Status = "MissingPhotos";
        ErrorMessage = "Asset does not have all 6 required photos (left, right, front, rear, top, bottom)";
        ProcessingCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
