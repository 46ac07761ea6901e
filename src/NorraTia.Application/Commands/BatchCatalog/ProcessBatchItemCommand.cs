/*
 * Describes a request to process one batch catalog item, identified by item ID and organization
 * ID, with options to force reprocessing and set a priority. The result type has factories for
 * four outcomes: processed, queued, failed and duplicate found. Three of these set Success = true,
 * so callers have to read the other flags to tell them apart.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

// ============================================================================
// COMMAND
// ============================================================================

/// <summary>
/// Requests processing of a batch catalog item.
/// </summary>
public class ProcessBatchItemCommand : ICommand<ProcessBatchItemResult>
{
    /// <summary>
    /// The ID of the batch catalog item to process
    /// </summary>
    public Guid ItemId { get; set; }

    /// <summary>
    /// The organization ID (for tenant isolation)
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Forces the item to be processed again
    /// </summary>
    public bool ForceReprocess { get; set; }

    /// <summary>
    /// Processing priority
    /// </summary>
    public int Priority { get; set; } = 5;

    /// <summary>
    /// This leaves ItemId and OrganizationId as Guid.Empty, so the caller must set both afterwards.
    /// Priority keeps its default of 5.
    /// </summary>
    public ProcessBatchItemCommand() { }

    /// <summary>
    /// This sets only the two IDs, so ForceReprocess stays false and Priority stays 5.
    /// </summary>
    public ProcessBatchItemCommand(Guid itemId, Guid organizationId)
    {
        ItemId = itemId;
        OrganizationId = organizationId;
    }
}

// ============================================================================
// RESULT
// ============================================================================

public class ProcessBatchItemResult
{
    public bool Success { get; set; }
    public Guid ItemId { get; set; }

    /// <summary>
    /// The updated item data
    /// </summary>
    public BatchCatalogItemDto? Item { get; set; }

    /// <summary>
    /// The ID of the created draft asset (populated when draft is created)
    /// </summary>
    public Guid? DraftAssetId { get; set; }
    public decimal? Confidence { get; set; }
    public bool DraftAssetCreated { get; set; }
    /// <summary>
    /// DuplicateFound sets this together with ExistingAssetId; no other factory sets either one.
    /// </summary>
    public bool DuplicateDetected { get; set; }
    public Guid? ExistingAssetId { get; set; }
    public long ProcessingTimeMs { get; set; }
    public decimal Cost { get; set; }
    public string? ErrorMessage { get; set; }

    // Queue-related properties (for async processing)
    public bool QueuedForProcessing { get; set; }
    public int? QueuePosition { get; set; }

    /// <summary>
    /// DraftAssetCreated comes from draftAssetId.HasValue. Passing an ID gives true, while leaving
    /// the default null gives false with DraftAssetId null.
    /// </summary>
    public static ProcessBatchItemResult Succeeded(
        Guid itemId,
        BatchCatalogItemDto item,
        decimal confidence,
        long processingTimeMs,
        decimal cost,
        Guid? draftAssetId = null)
    {
        return new ProcessBatchItemResult
        {
            Success = true,
            ItemId = itemId,
            Item = item,
            Confidence = confidence,
            ProcessingTimeMs = processingTimeMs,
            Cost = cost,
            DraftAssetId = draftAssetId,
            DraftAssetCreated = draftAssetId.HasValue
        };
    }

    /// <summary>
    /// Success is true even though no processing has happened yet. Item and Confidence stay null
    /// and Cost stays 0.
    /// </summary>
    public static ProcessBatchItemResult Queued(Guid itemId, int queuePosition)
    {
        return new ProcessBatchItemResult
        {
            Success = true,
            ItemId = itemId,
            QueuedForProcessing = true,
            QueuePosition = queuePosition
        };
    }

    /// <summary>
    /// Only the item ID and message are set, so Item is null and Cost and ProcessingTimeMs stay 0.
    /// </summary>
    public static ProcessBatchItemResult Failed(Guid itemId, string errorMessage)
    {
        return new ProcessBatchItemResult
        {
            Success = false,
            ItemId = itemId,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// This counts as a success, but Item stays null and DraftAssetCreated stays false.
    /// ExistingAssetId points at the matching asset.
    /// </summary>
    public static ProcessBatchItemResult DuplicateFound(Guid itemId, Guid existingAssetId)
    {
        return new ProcessBatchItemResult
        {
            Success = true,
            ItemId = itemId,
            DuplicateDetected = true,
            ExistingAssetId = existingAssetId
        };
    }
}
