using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Batch 3D model generation job - Background job tracking for pre-generating 3D models
/// </summary>
public class Model3DGenerationBatch : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    
    /// <summary>
    /// User who requested the batch generation
    /// </summary>
    public Guid RequestedById { get; private set; }
    
    /// <summary>
    /// Total number of assets in the batch
    /// </summary>
    public int TotalItems { get; private set; }
    
    /// <summary>
    /// Number of assets successfully processed
    /// </summary>
    public int CompletedItems { get; private set; }
    
    /// <summary>
    /// Number of assets that failed processing
    /// </summary>
    public int FailedItems { get; private set; }
    
    /// <summary>
    /// Batch status: Pending, Processing, Completed, Failed, PartiallyCompleted
    /// </summary>
    public string Status { get; private set; } = "Pending";
    
    /// <summary>
    /// When batch processing started
    /// </summary>
    public DateTime? ProcessingStartedAt { get; private set; }
    
    /// <summary>
    /// When batch processing completed
    /// </summary>
    public DateTime? ProcessingCompletedAt { get; private set; }
    
    /// <summary>
    /// Error message if batch failed
    /// </summary>
    public string? ErrorMessage { get; private set; }
    
    /// <summary>
    /// Individual items being processed (for tracking per-asset status)
    /// </summary>
    public virtual ICollection<Model3DGenerationBatchItem> Items { get; private set; } = new List<Model3DGenerationBatchItem>();
    
    private Model3DGenerationBatch() { } // EF Core
    
    public static Model3DGenerationBatch Create(
        Guid organizationId,
        Guid requestedById,
        int totalItems)
    {
        // Zero or negative totals are refused, so Complete is never comparing against an empty
        // batch.
        if (totalItems <= 0)
            throw new ArgumentException("Batch must contain at least one item", nameof(totalItems));
        
        return new Model3DGenerationBatch
        {
            OrganizationId = organizationId,
            RequestedById = requestedById,
            TotalItems = totalItems,
            Status = "Pending",
            CreatedAt = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// No status check guards these transitions, so callers must call them in order:
    /// StartProcessing, the increments, then Complete or Fail.
    /// </summary>
    public void StartProcessing()
    {
        Status = "Processing";
        ProcessingStartedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Counters are not capped at TotalItems; each asset must be counted once by the caller.
    /// </summary>
    public void IncrementCompleted()
    {
        CompletedItems++;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void IncrementFailed()
    {
        FailedItems++;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void Complete()
    {
        // Both counters above zero gives PartiallyCompleted; otherwise all failed gives Failed and
        // anything else gives Completed. With TotalItems 10: 7 done, 3 failed is
        // PartiallyCompleted; 0 done, 10 failed is Failed; 10 done, 0 failed is Completed.
        Status = FailedItems > 0 && CompletedItems > 0 
            ? "PartiallyCompleted" 
            : FailedItems == TotalItems 
                ? "Failed" 
                : "Completed";
        
        ProcessingCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Fail is for a whole-batch error; it sets Failed whatever the counters hold.
    /// </summary>
    public void Fail(string errorMessage)
    {
        Status = "Failed";
        ErrorMessage = errorMessage;
        ProcessingCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
