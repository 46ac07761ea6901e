using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Command to complete a batch catalog job and optionally finalize assets
/// </summary>
public class CompleteBatchCatalogJobCommand : ICommand<CompleteBatchCatalogJobResult>
{
    /// <summary>
    /// Job ID to complete
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// Whether to promote all successful draft assets to active status
    /// </summary>
    public bool PromoteDraftsToActive { get; set; } = true;

    /// <summary>
    /// Whether to skip pending/unprocessed items (mark them as skipped)
    /// </summary>
    public bool SkipPendingItems { get; set; } = false;

    /// <summary>
    /// Optional notes about the completion
    /// </summary>
    public string? CompletionNotes { get; set; }

    /// <summary>
    /// Asset IDs or item IDs to exclude from promotion (force delete instead)
    /// </summary>
    public List<Guid> ExcludedItemIds { get; set; } = new();

    /// <summary>
    /// Parameterless constructor for object initialisers and deserialisation. PromoteDraftsToActive
    /// stays true and SkipPendingItems stays false.
    /// </summary>
    public CompleteBatchCatalogJobCommand() { }

    public CompleteBatchCatalogJobCommand(Guid jobId, bool promoteDraftsToActive = true)
    {
        JobId = jobId;
        PromoteDraftsToActive = promoteDraftsToActive;
    }
}

/// <summary>
/// Result of completing a batch catalog job
/// </summary>
public class CompleteBatchCatalogJobResult
{
    /// <summary>
    /// Whether the completion was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Job ID
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// Job summary
    /// </summary>
    public BatchCatalogJobDto? Job { get; set; }

    /// <summary>
    /// Number of items successfully processed
    /// </summary>
    public int ItemsProcessed { get; set; }

    /// <summary>
    /// Number of items that failed
    /// </summary>
    public int ItemsFailed { get; set; }

    /// <summary>
    /// Number of items skipped
    /// </summary>
    public int ItemsSkipped { get; set; }

    /// <summary>
    /// Number of draft assets created
    /// </summary>
    public int DraftAssetsCreated { get; set; }

    /// <summary>
    /// Number of draft assets promoted to active
    /// </summary>
    public int AssetsPromoted { get; set; }

    /// <summary>
    /// Number of duplicate assets detected
    /// </summary>
    public int DuplicatesDetected { get; set; }

    /// <summary>
    /// List of created asset IDs
    /// </summary>
    public List<Guid> AssetIds { get; set; } = new();

    /// <summary>
    /// Total cost incurred
    /// </summary>
    public decimal TotalCost { get; set; }

    /// <summary>
    /// Total processing time in seconds
    /// </summary>
    public int TotalProcessingSeconds { get; set; }

    /// <summary>
    /// Success rate percentage
    /// </summary>
    public decimal SuccessRate { get; set; }

    /// <summary>
    /// Error message if not successful
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Warnings generated during completion
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Builds a successful result. SuccessRate leaves skipped items out of the total. For example,
    /// 8 processed and 2 failed gives 80, and 0 and 0 gives 0 rather than dividing by zero.
    /// </summary>
    public static CompleteBatchCatalogJobResult Succeeded(
        Guid jobId,
        BatchCatalogJobDto job,
        int itemsProcessed,
        int itemsFailed,
        int draftAssetsCreated,
        int assetsPromoted,
        List<Guid> assetIds,
        decimal totalCost)
    {
        // This sum of two ints could overflow only at extreme counts. The decimal cast happens
        // before the division, so the rate keeps its fraction, for example 1 of 3 gives 33.33….
        var total = itemsProcessed + itemsFailed;
        return new CompleteBatchCatalogJobResult
        {
            Success = true,
            JobId = jobId,
            Job = job,
            ItemsProcessed = itemsProcessed,
            ItemsFailed = itemsFailed,
            DraftAssetsCreated = draftAssetsCreated,
            AssetsPromoted = assetsPromoted,
            AssetIds = assetIds,
            TotalCost = totalCost,
            SuccessRate = total > 0 ? (decimal)itemsProcessed / total * 100 : 0
        };
    }

    /// <summary>
    /// Only the ID and the message are set. Job stays null and all counts stay zero.
    /// </summary>
    public static CompleteBatchCatalogJobResult Failed(Guid jobId, string errorMessage) => new()
    {
        Success = false,
        JobId = jobId,
        ErrorMessage = errorMessage
    };

    /// <summary>
    /// Success is still true. The caller reads Warnings and ItemsSkipped to tell a partial success
    /// from a full one. SuccessRate, cost and the asset fields are left at zero or empty.
    /// </summary>
    public static CompleteBatchCatalogJobResult PartialSuccess(
        Guid jobId,
        BatchCatalogJobDto job,
        int itemsProcessed,
        int itemsFailed,
        int itemsSkipped,
        List<string> warnings) => new()
    {
        Success = true,
        JobId = jobId,
        Job = job,
        ItemsProcessed = itemsProcessed,
        ItemsFailed = itemsFailed,
        ItemsSkipped = itemsSkipped,
        Warnings = warnings
    };
}
